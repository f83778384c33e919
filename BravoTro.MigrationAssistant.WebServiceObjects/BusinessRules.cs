/*
 * Collects alias pairs and list membership pairs and renders them as text. AddAlias and
 * AddMembership append to two lists that the constructor creates; HasAliases and HasMemberships
 * test their counts; PrintSummary and PrintAll format them for logs. Insertion order is kept, and
 * PrintAll relies on it to group memberships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class BusinessRules
    {
        [DataMember]
        public List<KeyValuePair<String, String>> AliasList;
        [DataMember]
        public List<KeyValuePair<String, String>> MembershipList;

        public BusinessRules()
        {
            AliasList = new List<KeyValuePair<string, string>>();
            MembershipList = new List<KeyValuePair<string,string>>();
        }

        public bool HasAliases()
        {
            return (AliasList.Count > 0);
        }

        public bool HasMemberships()
        {
            return (MembershipList.Count > 0);
        }

        public string PrintSummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("Contents: {0} Aliases; {1} Memberships", AliasList.Count, MembershipList.Count));
            return sb.ToString();
        }
        public string PrintAll()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine(String.Format("Contents: {0} Aliases; {1} Memberships", AliasList.Count, MembershipList.Count));
                sb.AppendLine();

                sb.AppendLine("Aliases:");
                foreach (KeyValuePair<string, string> item in AliasList)
                    sb.AppendLine(string.Format("{0}: {1}", item.Key, item.Value));

                sb.AppendLine();
                sb.AppendLine("Memberships:");
                // Starting from the empty string means a first entry whose list name is empty gets
                // no header.
                string currListName = "";
                foreach (KeyValuePair<string, string> item in MembershipList)
                {
                    // print the dg name when it changes
                    if (item.Key != currListName)
                    {
                        currListName = item.Key;
                        sb.AppendLine();
                        sb.AppendLine(String.Format("DG: '{0}'", currListName));
                    }
                    sb.AppendLine(string.Format("   {0}", item.Value));
                }
            }
            catch (Exception e)
            {
                sb.AppendLine("Exception in BusinessRules.PrintAll. " +  e.ToString());
            }
            return sb.ToString();
        }
        public void AddAlias(string alias, string address)
        {
            AliasList.Add(new KeyValuePair<String, String>(alias, address));
        }

        public void AddMembership(string listName, string member)
        {
            MembershipList.Add(new KeyValuePair<String, String>(listName, member));
        }


    }
}
