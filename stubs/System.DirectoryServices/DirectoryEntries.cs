// Stand-in for System.DirectoryServices' DirectoryEntries as ADSI's WinNT provider serves it on Windows:
// the local accounts of a computer, kept in the file that Accounts.cs names.
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntries : IEnumerable
    {
        private readonly string computer;

        /// <summary>
        /// Every computer name reads the same account file here, while the WinNT provider keeps
        /// separate accounts for each computer.
        /// </summary>
        internal DirectoryEntries(string computer)
        {
            this.computer = computer;
        }

        /// <summary>
        /// Returns a new "user" or "group" account that only CommitChanges writes.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(computer, new XElement(ClassName(schemaClassName), new XAttribute("Name", name)), true);
        }

        public DirectoryEntry Find(string name)
        {
            return Find(name, null);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            XElement accounts = Accounts.Load();
            XElement account = Accounts.Named(schemaClassName == null ? accounts.Elements() : accounts.Elements(ClassName(schemaClassName)), name).FirstOrDefault();
            if (account == null)
            {
                throw new COMException("The user name could not be found.", unchecked((int)0x800708AD));
            }
            return new DirectoryEntry(computer, account, false);
        }

        /// <summary>
        /// Deletes the account and takes it out of every group.
        /// </summary>
        public void Remove(DirectoryEntry entry)
        {
            Accounts.Change(accounts =>
            {
                Accounts.Named(accounts.Elements(), entry.Name).Remove();
                Accounts.Named(accounts.Elements("Group").Elements("Member"), entry.Name).Remove();
            });
        }

        public IEnumerator GetEnumerator()
        {
            return Accounts.Load().Elements().Select(a => new DirectoryEntry(computer, a, false)).GetEnumerator();
        }

        private static string ClassName(string schemaClassName)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(schemaClassName.ToLowerInvariant());
        }
    }
}
