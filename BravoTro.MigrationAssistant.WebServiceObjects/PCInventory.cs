/*
 * Snapshot of a client PC: operating system, Office and Outlook versions, CPU, memory, framework,
 * drive space, directory detection, install date and user. ToString renders it as plain lines for
 * logs, and ToHtmlString renders the same fields separated by br tags; both read the derived
 * LocalAppDataDriveLetter to label the drive space. Only DataMember fields are serialized, so the
 * drive letter is worked out again from LocalAppDataPath wherever the object is read.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class PCInventory
    {
        [DataMember]
        public string OS;
        [DataMember]
        public string OfficeVersion;
        [DataMember]
        public string OutlookVersion;
        [DataMember]
        public string CPUType;
        [DataMember]
        public string CPUManufacturer;
        /// <summary>
        /// A plain int, so an unset value is sent and printed as 0.
        /// </summary>
        [DataMember]
        public int MemorySize;
        [DataMember]
        public string NETFrameworkVersion;     
        [DataMember]
        public string SystemType;
        [DataMember]
        public string AppVersion;
        [DataMember]
        public DateTime RequestTime;
        [DataMember]
        public string LocalAppDataPath;
        /// <summary>
        /// Nullable, so an unknown value prints as nothing after the equals sign, giving
        /// "DriveSpaceKB C: = ".
        /// </summary>
        [DataMember]
        public int? DriveSpaceKB;
        [DataMember]
        public long? DriveSpaceMB;  //  sent along with older string storage to avoid breaking old versions
        [DataMember]
        public string Image;
        /// <summary>
        /// Three states: only true makes the printers show the domain and SCP status; false and
        /// null both print No AD Detected.
        /// </summary>
        [DataMember]
        public bool? ADDetected;
        [DataMember]
        public string ADDomainName;
        [DataMember]
        public string SCPUrlsStatus;
        /// <summary>
        /// Not nullable, so an unset date prints as 0001-01-01 00:00:00.
        /// </summary>
        [DataMember]
        public DateTime AppInstallationDate;
        [DataMember]
        public bool? PatchMissing;
        [DataMember]
        public string Notes;
        [DataMember]
        public string LanguageIDs;
        [DataMember]
        public string UserName;
        [DataMember]
        public string SklqueryVersion;
        [DataMember]
        public bool IsMapiHttpDisabled;
        /// <summary>
        /// Not a DataMember, so it is not serialized; it is derived from LocalAppDataPath on each
        /// read.
        /// </summary>
        public string LocalAppDataDriveLetter
        {
            get
            {
                if (string.IsNullOrEmpty(this.LocalAppDataPath))
                    return "?";
                // Takes only the first character, so a path starting with C:\ gives C; a path
                // starting with anything else gives that character unchanged.
                return this.LocalAppDataPath.Substring(0, 1);
            }
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Inventory");
            sb.AppendLine(string.Format("OS = {0}", OS));
            sb.AppendLine(string.Format("OfficeVersion = {0}", OfficeVersion));
            sb.AppendLine(string.Format("OutlookVersion = {0}", OutlookVersion));
            sb.AppendLine(string.Format("CPUType = {0}", CPUType));
            sb.AppendLine(string.Format("CPUManufacturer = {0}", CPUManufacturer));
            sb.AppendLine(string.Format("MemorySize = {0}", MemorySize));
            sb.AppendLine(string.Format("NETFrameworkVersion = {0}", NETFrameworkVersion));
            sb.AppendLine(string.Format("SystemType = {0}", SystemType));
            sb.AppendLine(string.Format("AppVersion = {0}", AppVersion));
            sb.AppendLine(string.Format("sklqueryVersion = {0}", SklqueryVersion));
            
            // Placeholder {1} puts the drive letter before the value, as in "DriveSpaceKB C: =
            // 2048"; a null value leaves the right side empty.
            sb.AppendLine(string.Format("DriveSpaceKB {1}: = {0}", DriveSpaceKB, LocalAppDataDriveLetter));
            sb.AppendLine(string.Format("DriveSpaceMB {1}: = {0}", DriveSpaceMB, LocalAppDataDriveLetter));
            sb.AppendLine(string.Format("Image = {0}", Image));
            sb.AppendLine(string.Format("IsMapiHttpDisabled = {0}", IsMapiHttpDisabled));

            if (ADDetected.HasValue && ADDetected.Value)
            {
                sb.AppendLine(string.Format("ADDomainName = {0}", ADDomainName));
                // SCPUrlsStatus goes on its own line with no label.
                sb.AppendLine(SCPUrlsStatus);
            }
            else
            {
                sb.AppendLine("No AD Detected");
            }
            sb.AppendLine(string.Format("AppInstallationDate = {0:yyyy-MM-dd HH:mm:ss}", AppInstallationDate));
            // The nested conditional maps the nullable flag to Yes, No or Null.
            sb.AppendLine(string.Format("PatchMissing = {0}", PatchMissing.HasValue ? PatchMissing.Value ? "Yes" : "No" : "Null"));
            sb.AppendLine(string.Format("Notes = {0}", Notes));
            sb.AppendLine(string.Format("LanguageIDs = {0}", LanguageIDs));

            // The user line is left out entirely when UserName is null or empty.
            if(!String.IsNullOrEmpty(UserName))
                sb.AppendLine(string.Format("User = {0}", UserName));

            return sb.ToString();
        }
        /// <summary>
        /// Mirrors ToString field for field, with br tags in place of line breaks.
        /// </summary>
        public string ToHtmlString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<br><b>Inventory</b> <br>");
            sb.Append(string.Format("OS = {0} <br>", OS));
            sb.Append(string.Format("OfficeVersion = {0}  <br>", OfficeVersion));
            sb.Append(string.Format("OutlookVersion = {0} <br>", OutlookVersion));
            sb.Append(string.Format("CPUType = {0} <br>", CPUType));
            sb.Append(string.Format("CPUManufacturer = {0} <br>", CPUManufacturer));
            sb.Append(string.Format("MemorySize = {0}<br>", MemorySize));
            sb.Append(string.Format("NETFrameworkVersion = {0}<br>", NETFrameworkVersion));
            sb.Append(string.Format("SystemType = {0}<br>", SystemType));
            sb.Append(string.Format("AppVersion = {0}<br>", AppVersion));
            sb.Append(string.Format("sklqueryVersion = {0}<br>", SklqueryVersion));
            sb.Append(string.Format("DriveSpaceKB {1}: = {0}<br>", DriveSpaceKB, LocalAppDataDriveLetter));
            sb.Append(string.Format("DriveSpaceMB {1}: = {0}<br>", DriveSpaceMB, LocalAppDataDriveLetter));
            sb.Append(string.Format("Image = {0}<br>", Image));
            sb.Append(string.Format("IsMapiHttpDisabled = {0}<br>", IsMapiHttpDisabled));

            if (ADDetected.HasValue && ADDetected.Value)
            {
                sb.Append(string.Format("ADDomainName = {0}<br>", ADDomainName));
                sb.Append(SCPUrlsStatus + " <br>");
            }
            else
            {
                sb.AppendLine("No AD Detected<br>");
            }
            sb.Append(string.Format("AppInstallationDate = {0:yyyy-MM-dd HH:mm:ss}<br>", AppInstallationDate));
            sb.Append(string.Format("PatchMissing = {0}<br>", PatchMissing.HasValue ? PatchMissing.Value ? "Yes" : "No" : "Null"));
            sb.Append(string.Format("Notes = {0}<br>", Notes));
            sb.Append(string.Format("LanguageIDs = {0}<br>", LanguageIDs));

            if (!String.IsNullOrEmpty(UserName))
                sb.Append(string.Format("User = {0}<br>", UserName));

            return sb.ToString();
        }       
    }    
}
