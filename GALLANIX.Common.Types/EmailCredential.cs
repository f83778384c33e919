/*
 * Extends NetworkCredential with the EmailAddress the credential belongs to, and a
 * UsernameConvention saying how the username relates to that address. Only Email (the full
 * address) and Local (the part before @) are ever derived or recognised. For every other
 * convention FindUsername returns null, and FindConvention never returns one of them. Each
 * constructor stores a convention recomputed from the actual username rather than the one passed
 * in.
 */
using System;
using System.Net;

namespace GALLANIX.Common.Types
{
    public class EmailCredential : NetworkCredential
    {
        public enum UsernameConvention
        {
            Unknown,
            Email,
            Local,
            First_Last,
            F_Last,
            FLast,
            First,
            Last_F,
            LastF,
            Last,
            Last_First
        }

        public EmailAddress Address { get; protected set; }

        public UsernameConvention Convention { get; protected set; }


        public EmailCredential(EmailAddress address, string password, UsernameConvention convention)
            : base(FindUsername(address, convention), password)
        {
            Address = address;
            // FindConvention throws on an empty username, so this guard maps a null result from
            // FindUsername to Unknown. For example, First_Last gives a null username and Unknown,
            // while Local gives address.Local and Local.
            Convention = string.IsNullOrEmpty(UserName) ? UsernameConvention.Unknown : FindConvention(UserName, address);
        }

        /// <summary>
        /// Uses the full address as the username, so the stored convention comes out as Email.
        /// </summary>
        public EmailCredential(EmailAddress address, string password)
            : this(address, address.Address, password)
        {
        }

        public EmailCredential(EmailAddress address, string username, string password)
            : base(username, password)
        {
            Address = address;
            // Throws ArgumentNullException when the username is null or empty, or when the address
            // is null.
            Convention = FindConvention(username, address);
        }

        public static string FindUsername(EmailAddress address, UsernameConvention convention)
        {
            switch (convention)
            {
                case UsernameConvention.Email:
                    return address.Address;

                case UsernameConvention.Local:
                    return address.Local;

                default:
                    return null;
            }
        }

        public static UsernameConvention FindConvention(string username, EmailAddress address)
        {
            if (string.IsNullOrEmpty(username)) { throw new ArgumentNullException("username"); }
            if (address == null) { throw new ArgumentNullException("address"); }

            if (username == address.Address) { return UsernameConvention.Email; }

            if (username == address.Local) { return UsernameConvention.Local; }

            return UsernameConvention.Unknown;
        }
    }
}
