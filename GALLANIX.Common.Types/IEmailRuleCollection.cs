/*
 * Models email routing rules in seven categories and infers those categories from raw pairs of a
 * primary address and a target address. The abstract base only sums and prints the category
 * collections a subclass exposes, and skips any that are null. InferredRuleCollection keeps the
 * pairs added through AddRule in a dictionary from each primary address to its targets, plus a
 * separate list of found addresses. Each category property builds a fresh array on every read, by
 * matching rule keys against the found mailboxes and the domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace GALLANIX.Common.Types
{
  [Serializable]
  public abstract class IEmailRuleCollection
  {
    /// <summary>
    /// Adds up the sizes of all seven categories and treats a null one as zero; on
    /// InferredRuleCollection each read rebuilds every category.
    /// </summary>
    public int Count
    {
      get
      {
        int count = 0;
        if(this.Mailboxes != null)
        {
          count = count + this.Mailboxes.Count;
        }
        if(this.PublicFolders != null)
        {
          count = count + this.PublicFolders.Count;
        }
        if (this.Aliases != null)
        {
          count = count + this.Aliases.Count;
        }
        if (this.Forwards != null)
        {
          count = count + this.Forwards.Count;
        }
        if (this.DistributionGroups != null)
        {
          count = count + this.DistributionGroups.Count;
        }
        if (this.Unknown != null)
        {
          count = count + this.Unknown.Count;
        }
        if(this.ResourceRooms != null)
        {
          count = count + this.ResourceRooms.Count;
        }
        return count;
      }
    }

    public abstract ICollection<EmailAddress> Mailboxes { get; }
    public abstract ICollection<EmailAddress> PublicFolders { get; }
    public abstract ICollection<Association<EmailAddress, EmailAddress>> Aliases { get; }
    public abstract ICollection<Association<EmailAddress, EmailAddress>> Forwards { get; }
    public abstract ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups { get; }
    public abstract ICollection<EmailAddress> ResourceRooms { get; }
    public abstract ICollection<EmailAddress> Unknown { get; }

    /// <summary>
    /// Writes the categories in a fixed order, each under a dashed heading with a blank line before
    /// every heading after the mailbox one; a null category is left out, but an empty one still
    /// prints its heading.
    /// </summary>
    public StringBuilder Print()
    {
      var sb = new StringBuilder();
      if(this.Mailboxes != null)
      {
        sb.AppendLine("----- MAILBOXES -----");
        foreach(var addr in this.Mailboxes)
        {
          sb.AppendLine(addr.Address);
        }
      }
      if (this.PublicFolders != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- PUBLICFOLDERS -----");
        foreach (var addr in this.PublicFolders)
        {
          sb.AppendLine(addr.Address);
        }
      }
      if(this.Aliases != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- ALIASES -----");
        foreach (var rule in this.Aliases)
        {
          // Alias and forward lines pass the two EmailAddress objects to string.Format, so their
          // text comes from EmailAddress's string conversion rather than from Address.
          sb.AppendLine(string.Format("{0} ==> {1}", rule.PrimaryValue, rule.AssociatedValue));
        }
      }
      if (this.Forwards != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- FORWARDS-----");
        foreach (var rule in this.Forwards)
        {
          sb.AppendLine(string.Format("{0} ==> {1}", rule.PrimaryValue, rule.AssociatedValue));
        }
      }
      if (this.DistributionGroups != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- DISTRIBUTION GROUPS -----");
        foreach (var kv in this.DistributionGroups)
        {
          // Each group address is followed by its members, indented three spaces.
          sb.AppendLine(kv.PrimaryValue.Address);
          foreach(var rule in kv.AssociatedValue)
          {
            sb.AppendLine("   " + rule.Address);
          }
        }
      }
      if (this.ResourceRooms != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- RESOURCE ROOMS -----");
        foreach (var addr in this.ResourceRooms)
        {
          sb.AppendLine(addr.Address);
        }
      }
      if (this.Unknown != null)
      {
        sb.AppendLine();
        sb.AppendLine("----- UNKNOWN-----");
        foreach (var addr in this.Unknown)
        {
          sb.AppendLine(addr.Address);
        }
      }


      return sb;
    }

    public override string ToString()
    {
      return Print().ToString();
    }
  
  }


  [Serializable]
  [DataContract]
  public class InferredRuleCollection : IEmailRuleCollection
  {
    #region PLAYING
    /// <summary>
    /// Guards _rules in AddRule. It is not a data member and deserialization runs neither field
    /// initializers nor constructors, so OnDeserializing recreates it; otherwise AddRule's lock
    /// would get null and throw.
    /// </summary>
    private object sLock = new object();

    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
      sLock = new object();
    }

    /// <summary>
    /// Private, so outside code has to use a constructor that takes a domain.
    /// </summary>
    private InferredRuleCollection() { }

    [DataMember]
    public string Domain { get; protected set; }

    [DataMember]
    private Dictionary<string, List<string>> _rules = new Dictionary<string, List<string>>();

    [DataMember]
    public ICollection<EmailAddress> FoundAddresses { get; protected set; }

    public InferredRuleCollection(string domain)
      : this(domain, null)
    {
    }

    public InferredRuleCollection(string domain, IEnumerable<EmailAddress> foundAddresses)
    {
      // The retrieval properties pass this trimmed, lower-cased value to InDomain; a null domain
      // throws here. ToList gives the collection its own list, separate from the caller's
      // sequence.
      Domain = domain.Trim().ToLower();
      FoundAddresses = (foundAddresses != null) ? foundAddresses.ToList() : new List<EmailAddress>();
    }

    #region BUILD

    public void AddRule(EmailAddress primaryEmailAddress, EmailAddress associatedEmailAddress)
    {
      AddRule(primaryEmailAddress.Address, associatedEmailAddress.Address);
    }

    public void AddRule(string primaryEmailAddress, string associatedEmailAddress)
    {
      lock (sLock)
      {
        // Adding the same pair twice stores the target twice, so the list count becomes two: a
        // non-mailbox key in Domain then reads as a distribution group, and a mailbox key drops
        // out of Forwards.
        if (_rules.ContainsKey(primaryEmailAddress))
        {
          _rules[primaryEmailAddress].Add(associatedEmailAddress);
        }
        else
        {
          _rules.Add(primaryEmailAddress, new List<string> { associatedEmailAddress });
        }
      }
    }
    #endregion

    #region HELPERS
    /// <summary>
    /// Builds a new EmailAddress from the string and returns the first found mailbox equal to it by
    /// EmailAddress.Equals, so an existing mailbox keeps its own type; if none matches, it returns
    /// the new object with addressType. Mailboxes is recomputed from FoundAddresses on every call.
    /// </summary>
    private EmailAddress FindOrCreateEmailAddress(string address, EmailAddress.EmailAddressType addressType = EmailAddress.EmailAddressType.Unknown)
    {
      var newAddr = new EmailAddress(address, addressType);
      return this.Mailboxes.Where(a => a.Equals(newAddr)).DefaultIfEmpty(newAddr).First();
    }
    #endregion

    #region RETRIEVAL
    public override ICollection<EmailAddress> Mailboxes
    {
      get
      {
        {
          // Mailbox and Shared addresses both count as mailboxes, and this decides the split below
          // between forwards and aliases or groups.
          return FoundAddresses.Where(a => a.AddressType == EmailAddress.EmailAddressType.Mailbox
                                  || a.AddressType == EmailAddress.EmailAddressType.Shared).ToArray();
        }
      }
    }
    public override ICollection<EmailAddress> PublicFolders
    {
      get
      {
        {
          return FoundAddresses.Where(a => a.AddressType == EmailAddress.EmailAddressType.PublicFolder).ToArray();
        }
      }
    }
    public override ICollection<Association<EmailAddress, EmailAddress>> Aliases
    {
      get
      {
        // A key becomes an alias when it is not a found mailbox, is in Domain and has exactly one
        // target; a non-mailbox key outside Domain appears in no rule category.
        return _rules.Where(kv => this.Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) == false
                                && FindOrCreateEmailAddress(kv.Key).InDomain(this.Domain)
                                && kv.Value.Count == 1)
                     .Select(kv => new Association<EmailAddress, EmailAddress>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.Alias),
                                                                               FindOrCreateEmailAddress(kv.Value[0])))
                                                                               .ToArray();
      }
    }

    public override ICollection<Association<EmailAddress, EmailAddress>> Forwards
    {
      get
      {
        // Forwards need only a mailbox key with exactly one target, and no domain check applies; a
        // mailbox key with two or more targets appears in no category.
        return _rules.Where(kv => this.Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) == true && kv.Value.Count == 1)
             .Select(kv => new Association<EmailAddress, EmailAddress>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.Mailbox), FindOrCreateEmailAddress(kv.Value[0])))
             .ToArray();
      }
    }

    public override ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups
    {
      get
      {
        // For example, a non-mailbox key in Domain with targets A and B gives one group that holds
        // both, each resolved through FindOrCreateEmailAddress.
        return _rules.Where(kv => this.Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) == false
                                && FindOrCreateEmailAddress(kv.Key).InDomain(this.Domain)
                                && kv.Value.Count > 1)
                      .Select(kv => new Association<EmailAddress, IList<EmailAddress>>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.DistributionList), kv.Value.Select(a => FindOrCreateEmailAddress(a)).ToList()))
                      .ToArray();
      }
    }

    public override ICollection<EmailAddress> Unknown
    {
      get
      {
        return FoundAddresses.Where(f => f.AddressType == EmailAddress.EmailAddressType.Unknown)
                             .ToArray();
      }
    }

    public override ICollection<EmailAddress> ResourceRooms
    {
      get
      {
        // Inference never produces resource rooms, so this is always an empty array.
        return new EmailAddress[0];
      }
    }
    #endregion

    #endregion
  }
}
