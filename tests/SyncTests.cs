using System;
using System.IO;

using HamsterSyncDll;
using Xunit;

namespace HamsterSyncDll.Tests
{
    /// <summary>
    /// Runs BrokerBank and Synchronizer as the login window does, on stand-in contact files in a
    /// HAMSTERSYNC_STUBS folder of the test's own.
    /// </summary>
    public class SyncTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "HamsterSyncTests-" + Guid.NewGuid());

        public SyncTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("HAMSTERSYNC_STUBS", _folder);
            // The first line is the password the sign-in checks; each later line is one contact.
            Write("google-ann.txt", "secret|Ann Google\tann@x.org|Carl\tcarl@x.org");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private void Write(string fileName, string lines)
        {
            File.WriteAllLines(Path.Combine(_folder, fileName), lines.Split('|'));
        }

        private string Read(string fileName)
        {
            string path = Path.Combine(_folder, fileName);
            // Null tells a file that was never written apart from an empty one.
            return File.Exists(path) ? string.Join("|", File.ReadAllLines(path)) : null;
        }

        private Synchronizer SignIn()
        {
            BrokerBank brokerBank = new BrokerBank();
            Assert.True(brokerBank.InitializeGoogleBroker("ann", "secret"));
            return new Synchronizer(brokerBank);
        }

        [Fact]
        public void SignInNeedsAKnownUserAndTheRightPassword()
        {
            Assert.True(new BrokerBank().InitializeGoogleBroker("ann", "secret"));
            Assert.False(new BrokerBank().InitializeGoogleBroker("ann", "wrong"));
            Assert.False(new BrokerBank().InitializeGoogleBroker("ann", ""));
            Assert.False(new BrokerBank().InitializeGoogleBroker("bob", "secret"));
        }

        [Theory]
        [InlineData(SyncMode.LocalToGoogle, "secret|Ann Local\tann@x.org|Carl\tcarl@x.org|Bob\tbob@x.org",
            "Ann Local\tANN@x.org|Bob\tbob@x.org")]
        [InlineData(SyncMode.GoogleToLocal, "secret|Ann Google\tann@x.org|Carl\tcarl@x.org",
            "Ann Google\tANN@x.org|Bob\tbob@x.org|Carl\tcarl@x.org")]
        [InlineData(SyncMode.Sync2Way, "secret|Ann Google\tann@x.org|Carl\tcarl@x.org|Bob\tbob@x.org",
            "Ann Local\tANN@x.org|Bob\tbob@x.org|Carl\tcarl@x.org")]
        public void OutlookSyncAddsMissingContactsAndOneWayTakesNames(SyncMode syncMode, string google, string outlook)
        {
            Write("outlook.txt", "Ann Local\tANN@x.org|Bob\tbob@x.org");

            Assert.True(SignIn().SyncOutlookGoogle(syncMode));

            Assert.Equal(google, Read("google-ann.txt"));
            Assert.Equal(outlook, Read("outlook.txt"));
        }

        [Fact]
        public void WabSyncCreatesTheAddressBookAndLeavesOutlookAlone()
        {
            // The missing wab.txt reads as empty, so writing it creates the file with Google's two
            // contacts.
            Assert.True(SignIn().SyncWabGoogle(SyncMode.GoogleToLocal));

            Assert.Equal("Ann Google\tann@x.org|Carl\tcarl@x.org", Read("wab.txt"));
            Assert.Null(Read("outlook.txt"));
        }

        [Fact]
        public void ContactsWithoutOrWithARepeatedAddressAreIgnoredAndReported()
        {
            string report = Path.GetTempPath() + "errorrpt.htm";
            // Deleting the shared report first makes the check read only this run's output.
            File.Delete(report);
            // "No Mail" has an empty address, and Bob Twin repeats Bob's address apart from case.
            // Neither reaches Google, but both stay in Outlook because the whole local list is
            // written back.
            Write("outlook.txt", "No Mail\t|Bob\tbob@x.org|Bob Twin\tBOB@x.org");

            Assert.False(SignIn().SyncOutlookGoogle(SyncMode.Sync2Way));

            Assert.Equal("secret|Ann Google\tann@x.org|Carl\tcarl@x.org|Bob\tbob@x.org", Read("google-ann.txt"));
            Assert.Equal("No Mail\t|Bob\tbob@x.org|Bob Twin\tBOB@x.org|Ann Google\tann@x.org|Carl\tcarl@x.org", Read("outlook.txt"));
            string html = File.ReadAllText(report);
            Assert.Contains("<td>Outlook 2007</td><td>No Mail</td><td></td><td>no e-mail address</td>", html);
            Assert.Contains("<td>Outlook 2007</td><td>Bob Twin</td><td>BOB@x.org</td><td>an earlier contact", html);
        }
    }
}
