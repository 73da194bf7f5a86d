// Stand-in for a Google account, its sign-in service and its contacts (not Google's own code):
// the account is the file google-<user name>.txt in the stand-ins' folder, whose first line is
// the password and each later line one contact. A missing file is an unknown account.
using System.Linq;

namespace HamsterSyncStubs
{
    public class GoogleAccount : ContactFile
    {
        private GoogleAccount(string userName)
            : base("google-" + userName + ".txt", 1)
        {
        }

        /// <summary>
        /// Signs in to the account.
        /// </summary>
        /// <returns>the account; null when the user is unknown or the password wrong or empty</returns>
        public static GoogleAccount SignIn(string userName, string password)
        {
            GoogleAccount account = new GoogleAccount(userName);
            if (string.IsNullOrEmpty(password) || account.ReadLines().FirstOrDefault() != password)
            {
                return null;
            }

            return account;
        }
    }
}
