// Stand-in shared by the host stand-ins in this folder (not a host's own code): a store of
// contacts kept in a text file, one contact a line, the full name and the e-mail address
// separated by a tab. The files lie in the folder that HAMSTERSYNC_STUBS names, else in
// HamsterSyncStubs in the user's local application data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HamsterSyncStubs
{
    /// <summary>
    /// One contact of a host: full name and e-mail address, either may be empty.
    /// </summary>
    public class ContactEntry
    {
        public string FullName { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// A contact file, read and written whole. A missing file reads as empty and is created when
    /// written.
    /// </summary>
    public class ContactFile
    {
        #region Members
        private readonly string _path;
        private readonly int _headerLines;
        #endregion

        #region Construction
        /// <param name="fileName">the file's name in the stand-ins' folder</param>
        /// <param name="headerLines">lines before the first contact, kept as they are</param>
        public ContactFile(string fileName, int headerLines = 0)
        {
            string folder = Environment.GetEnvironmentVariable("HAMSTERSYNC_STUBS");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HamsterSyncStubs");
            }

            _path = Path.Combine(folder, fileName);
            _headerLines = headerLines;
        }
        #endregion

        #region Methods
        protected string[] ReadLines()
        {
            return File.Exists(_path) ? File.ReadAllLines(_path) : new string[0];
        }

        public List<ContactEntry> ReadContacts()
        {
            List<ContactEntry> contacts = new List<ContactEntry>();
            foreach (string line in ReadLines().Skip(_headerLines).Where(l => l.Length > 0))
            {
                int tab = line.IndexOf('\t');
                contacts.Add(new ContactEntry
                {
                    FullName = tab < 0 ? line : line.Substring(0, tab),
                    Email = tab < 0 ? string.Empty : line.Substring(tab + 1)
                });
            }

            return contacts;
        }

        public void WriteContacts(IEnumerable<ContactEntry> contacts)
        {
            IEnumerable<string> header = ReadLines().Take(_headerLines);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, header.Concat(contacts.Select(c => c.FullName + "\t" + c.Email)));
        }
        #endregion
    }
}
