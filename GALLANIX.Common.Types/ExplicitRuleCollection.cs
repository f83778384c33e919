/*
 * Builds a set of addressing rules by category: mailboxes, public folders, aliases, forwards,
 * distribution groups with their members, unknown addresses and resource rooms. Most Add methods
 * check that the address's AddressType fits the category and that the entry is not already
 * present, and throw ArgumentException otherwise. AddSingle dispatches on AddressType to the
 * matching method, and TryAddSingle turns those ArgumentExceptions into false. The overriding
 * properties hand out the live backing sets, so changes made through them bypass these checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class ExplicitRuleCollection : IEmailRuleCollection
    {
        /// <summary>
        /// The HashSet uses EmailAddress.GetHashCode and Equals, so two instances with the same
        /// Address count as one entry.
        /// </summary>
        private readonly HashSet<EmailAddress> _mailboxes = new HashSet<EmailAddress>();
        private readonly HashSet<EmailAddress> _publicfolders = new HashSet<EmailAddress>();
        /// <summary>
        /// Association sets are searched with Any on their values rather than with Contains, so
        /// uniqueness comes from comparing addresses, whatever Association's own equality does.
        /// </summary>
        private readonly HashSet<Association<EmailAddress, EmailAddress>> _aliases = new HashSet<Association<EmailAddress, EmailAddress>>();
        private readonly HashSet<Association<EmailAddress, EmailAddress>> _forwards = new HashSet<Association<EmailAddress, EmailAddress>>();
        private readonly HashSet<Association<EmailAddress, IList<EmailAddress>>> _distroGroups = new HashSet<Association<EmailAddress, IList<EmailAddress>>>();
        private readonly HashSet<EmailAddress> _unknown = new HashSet<EmailAddress>();
        private readonly HashSet<EmailAddress> _resourceRooms = new HashSet<EmailAddress>();

        public void AddSingle(EmailAddress primaryAddress)
        {
            // Mailbox and Shared both go to the mailbox set. Aliases are stored with no target,
            // and distribution lists with an empty member list that AddDistributionGroupMember can
            // fill later.
            switch (primaryAddress.AddressType)
            {
                case EmailAddress.EmailAddressType.Mailbox:
                    AddMailbox(primaryAddress);
                    break;

                case EmailAddress.EmailAddressType.Shared:
                    AddMailbox(primaryAddress);
                    break;

                case EmailAddress.EmailAddressType.PublicFolder:
                    AddPublicFolder(primaryAddress);
                    break;

                case EmailAddress.EmailAddressType.Alias:
                    AddAlias(primaryAddress, null);
                    break;

                case EmailAddress.EmailAddressType.DistributionList:
                    AddDistributionGroup(primaryAddress, new List<EmailAddress>());
                    break;

                case EmailAddress.EmailAddressType.Unknown:
                    AddUnknown(primaryAddress);
                    break;

                default:
                    // Reached only for values outside the six defined members; TryAddSingle does
                    // not catch this NotSupportedException.
                    throw new NotSupportedException();
            }

            return;
        }

        /// <summary>
        /// Attempts to add the address to the rule collection.
        /// </summary>
        /// <param name="primaryAddress">The address to add.</param>
        /// <returns>True if the address was successfully added to the collection, otherwise false.</returns>
        public bool TryAddSingle(EmailAddress primaryAddress)
        {
            try
            {
                AddSingle(primaryAddress);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public void AddMailbox(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Mailbox && primaryAddress.AddressType != EmailAddress.EmailAddressType.Shared)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            // Shared and Mailbox addresses share this set, so a Shared address whose Address
            // equals an existing mailbox counts as a duplicate.
            if (_mailboxes.Contains(primaryAddress)) { throw new ArgumentException("Given mailbox is already in the collection"); }

            _mailboxes.Add(primaryAddress);
        }

        public void AddPublicFolder(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.PublicFolder)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            if (_publicfolders.Contains(primaryAddress)) { throw new ArgumentException("Given mailbox is already in the collection"); }

            _publicfolders.Add(primaryAddress);
        }

        public void AddAlias(EmailAddress primaryAddress, EmailAddress associatedAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Alias)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            // Allows one alias per primary address, whatever its target; the check uses the
            // EmailAddress == operator, which compares Address.
            if (_aliases.Any(a => a.PrimaryValue == primaryAddress)) { throw new ArgumentException("Given alias is already in the collection"); }

            _aliases.Add(new Association<EmailAddress, EmailAddress>(primaryAddress, associatedAddress));
        }

        public void AddForward(EmailAddress primaryAddress, EmailAddress associatedAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Mailbox && primaryAddress.AddressType != EmailAddress.EmailAddressType.Shared)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            // A mailbox may forward to several targets; only a repeat of the exact primary-target
            // pair is rejected.
            if (_forwards.Any(a => a.PrimaryValue == primaryAddress && a.AssociatedValue == associatedAddress)) { throw new ArgumentException("Given forward is already in the collection"); }

            _forwards.Add(new Association<EmailAddress, EmailAddress>(primaryAddress, associatedAddress));
        }

        public void AddDistributionGroup(EmailAddress primaryAddress, IList<EmailAddress> associatedAddresses)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.DistributionList)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            if (_distroGroups.Any(a => a.PrimaryValue == primaryAddress)) { throw new ArgumentException("Given distro group is already in the collection"); }

            // The list is stored by reference, so later changes to the caller's list show up in
            // the group.
            _distroGroups.Add(new Association<EmailAddress, IList<EmailAddress>>(primaryAddress, associatedAddresses));
        }

        public void AddDistributionGroupMember(EmailAddress groupAddress, EmailAddress memberAddress)
        {
            // Single throws InvalidOperationException when no group has this address, so the group
            // must be added before its members.
            Association<EmailAddress, IList<EmailAddress>> association = _distroGroups.Where(g => g.PrimaryValue == groupAddress).Single();

            // Contains on the list uses EmailAddress.Equals, so membership is decided by Address.
            if (association.AssociatedValue.Contains(memberAddress))
            {
                throw new ArgumentException("Given address is already a member of this distro group");
            }

            association.AssociatedValue.Add(memberAddress);
        }

        public void AddUnknown(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Unknown)
            {
                throw new ArgumentException("Given address is not typed correctly", "primaryAddress");
            }

            // There is no duplicate check here: HashSet.Add ignores a repeat, so a second equal
            // Unknown address is dropped silently instead of throwing.
            _unknown.Add(primaryAddress);
        }

        public void AddResourceRoom(EmailAddress primaryAddress)
        {
            // Unlike the other single-address methods, this one does not check AddressType, so an
            // address of any type is accepted.
            if (_resourceRooms.Contains(primaryAddress)) { throw new ArgumentException("Given mailbox is already in the collection"); }

            _resourceRooms.Add(primaryAddress);
        }


        public bool RemoveSmtpAddress(EmailAddress primaryAddress)
        {
            // Searches only the mailbox set and returns false when the address is not there; other
            // categories are left untouched.
            return _mailboxes.Remove(primaryAddress);
        }


        public override ICollection<EmailAddress> Mailboxes
        {
            get { return _mailboxes; }
        }

        public override ICollection<EmailAddress> PublicFolders
        {
            get { return _publicfolders; }
        }

        public override ICollection<Association<EmailAddress, EmailAddress>> Aliases
        {
            get { return _aliases; }
        }

        public override ICollection<Association<EmailAddress, EmailAddress>> Forwards
        {
            get { return _forwards; }
        }

        public override ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups
        {
            get { return _distroGroups; }
        }

        public override ICollection<EmailAddress> Unknown
        {
            get { return _unknown; }
        }

        public override ICollection<EmailAddress> ResourceRooms
        {
            get { return _resourceRooms; }
        }
    }
}
