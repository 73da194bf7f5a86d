// Stand-in for the Windows Address Book (not Windows' own code): the file wab.txt in the
// stand-ins' folder.
namespace HamsterSyncStubs
{
    public class WindowsAddressBook : ContactFile
    {
        public WindowsAddressBook()
            : base("wab.txt")
        {
        }
    }
}
