using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using HamsterSyncStubs;

namespace HamsterSyncDll
{
    /// <summary>
    /// Syncs a local contact source with the signed-in Google account. Contacts are matched by
    /// e-mail address, ignoring case, and nothing is deleted.
    /// </summary>
    public class Synchronizer
    {
        #region Members
        private readonly BrokerBank _brokerBank;
        #endregion

        #region Construction
        public Synchronizer(BrokerBank brokerBank)
        {
            _brokerBank = brokerBank;
        }
        #endregion

        #region Methods
        /// <returns>false when contacts were ignored; errorrpt.htm in the temp folder lists them</returns>
        public bool SyncOutlookGoogle(SyncMode syncMode)
        {
            return Sync("Outlook 2007", _brokerBank.OutlookBroker, syncMode);
        }

        /// <returns>false when contacts were ignored; errorrpt.htm in the temp folder lists them</returns>
        public bool SyncWabGoogle(SyncMode syncMode)
        {
            return Sync("Windows Address Book", _brokerBank.WabBroker, syncMode);
        }

        /// <summary>
        /// Copies the contacts that one side lacks to it; in a one-way sync the receiving side's
        /// matched contacts also take the sender's full name. A contact with no e-mail address, or
        /// with one that an earlier contact of its source has, is ignored and reported.
        /// </summary>
        private bool Sync(string localName, ContactFile localBroker, SyncMode syncMode)
        {
            ContactFile googleBroker = _brokerBank.GoogleBroker;
            List<ContactEntry> localContacts = localBroker.ReadContacts();
            List<ContactEntry> googleContacts = googleBroker.ReadContacts();

            StringBuilder ignored = new StringBuilder();
            Dictionary<string, ContactEntry> localIndex = Index(localName, localContacts, ignored);
            Dictionary<string, ContactEntry> googleIndex = Index("Google", googleContacts, ignored);

            if (syncMode != SyncMode.GoogleToLocal)
            {
                Copy(localContacts, localIndex, googleContacts, googleIndex, syncMode == SyncMode.LocalToGoogle);
                googleBroker.WriteContacts(googleContacts);
            }

            if (syncMode != SyncMode.LocalToGoogle)
            {
                Copy(googleContacts, googleIndex, localContacts, localIndex, syncMode == SyncMode.GoogleToLocal);
                localBroker.WriteContacts(localContacts);
            }

            if (ignored.Length == 0)
            {
                return true;
            }

            File.WriteAllText(Path.GetTempPath() + "errorrpt.htm",
                "<html><head><title>Ignored contacts</title></head><body>\n" +
                "<p>These contacts were ignored: they stay where they are and were copied nowhere.</p>\n" +
                "<table border=\"1\">\n<tr><th>Source</th><th>Full name</th><th>E-mail address</th><th>Reason</th></tr>\n" +
                ignored + "</table>\n</body></html>\n");
            return false;
        }

        /// <summary>
        /// Maps each e-mail address of a source to the first contact that has it; the contacts
        /// that cannot be matched go to the report.
        /// </summary>
        private static Dictionary<string, ContactEntry> Index(string source, List<ContactEntry> contacts, StringBuilder ignored)
        {
            Dictionary<string, ContactEntry> index = new Dictionary<string, ContactEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ContactEntry contact in contacts)
            {
                string reason = null;
                if (string.IsNullOrWhiteSpace(contact.Email))
                {
                    reason = "no e-mail address";
                }
                else if (index.ContainsKey(contact.Email))
                {
                    reason = "an earlier contact has the same e-mail address";
                }
                else
                {
                    index.Add(contact.Email, contact);
                    continue;
                }

                ignored.Append("<tr><td>" + WebUtility.HtmlEncode(source) + "</td><td>" + WebUtility.HtmlEncode(contact.FullName) +
                    "</td><td>" + WebUtility.HtmlEncode(contact.Email) + "</td><td>" + reason + "</td></tr>\n");
            }

            return index;
        }

        /// <summary>
        /// Adds each matchable contact of one side that the other lacks to the other side.
        /// </summary>
        /// <param name="takeNames">whether a matched contact takes the full name it is matched with</param>
        private static void Copy(List<ContactEntry> from, Dictionary<string, ContactEntry> fromIndex,
            List<ContactEntry> to, Dictionary<string, ContactEntry> toIndex, bool takeNames)
        {
            foreach (ContactEntry contact in from)
            {
                ContactEntry match;
                if (!fromIndex.TryGetValue(contact.Email, out match) || match != contact)
                {
                    continue; // ignored
                }

                if (toIndex.TryGetValue(contact.Email, out match))
                {
                    if (takeNames)
                    {
                        match.FullName = contact.FullName;
                    }
                }
                else
                {
                    ContactEntry copy = new ContactEntry { FullName = contact.FullName, Email = contact.Email };
                    to.Add(copy);
                    toIndex.Add(copy.Email, copy);
                }
            }
        }
        #endregion
    }
}
