using System;
using System.Diagnostics;

using HamsterSyncStubs;

namespace HamsterSyncDll
{
    /// <summary>
    /// Holds the brokers that read and write the contacts of each source: the signed-in Google
    /// account, Outlook 2007's Contacts folder and the Windows Address Book.
    /// </summary>
    public class BrokerBank
    {
        #region Properties
        /// <summary>
        /// The Google account, once InitializeGoogleBroker has signed in to it.
        /// </summary>
        public GoogleAccount GoogleBroker { get; private set; }

        public OutlookContactsFolder OutlookBroker { get; } = new OutlookContactsFolder();

        public WindowsAddressBook WabBroker { get; } = new WindowsAddressBook();
        #endregion

        #region Methods
        /// <summary>
        /// Signs in to the Google account. Never throws: a failure logs the cause and gives false.
        /// </summary>
        /// <returns>true when the account exists and the password is right</returns>
        public bool InitializeGoogleBroker(string userName, string password)
        {
            try
            {
                GoogleBroker = GoogleAccount.SignIn(userName, password);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return GoogleBroker != null;
        }
        #endregion
    }
}
