// Stand-in for Outlook 2007's default Contacts folder (not Outlook's own code): the file
// outlook.txt in the stand-ins' folder.
namespace HamsterSyncStubs
{
    public class OutlookContactsFolder : ContactFile
    {
        public OutlookContactsFolder()
            : base("outlook.txt")
        {
        }
    }
}
