// Stand-in for System.DirectoryServices' DirectoryEntry as ADSI's WinNT provider serves it on Windows:
// "WinNT://NAME" and "WinNT://NAME,computer" open the computer, whose children are its local accounts,
// kept in the file that Accounts.cs names.
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// Unlike the real DirectoryEntry, which derives from Component and so is disposable, this stub
    /// has no Dispose.
    /// </summary>
    public class DirectoryEntry
    {
        private readonly string computer;
        private readonly XElement account;
        private bool isNew;

        public DirectoryEntry(string path)
        {
            computer = path.Substring("WinNT://".Length).Split(',')[0];
            Path = path;
            Name = computer;
            SchemaClassName = "Computer";
        }

        internal DirectoryEntry(string computer, XElement account, bool isNew)
        {
            this.computer = computer;
            this.account = account;
            this.isNew = isNew;
            Name = (string)account.Attribute("Name");
            Path = String.Format("WinNT://{0}/{1}", computer, Name);
            SchemaClassName = account.Name.LocalName;
        }

        public string Name { get; }

        public string Path { get; }

        public string SchemaClassName { get; }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(computer); }
        }

        /// <summary>
        /// Put and SetPassword change this entry until CommitChanges; Add puts a member into this group at once.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName)
            {
                case "Put":
                    account.SetAttributeValue((string)args[0], args[1]);
                    break;
                case "SetPassword":
                    account.SetAttributeValue("Password", args[0]);
                    break;
                case "Add":
                    string memberPath = (string)args[0];
                    string member = memberPath.Substring(memberPath.LastIndexOf('/') + 1);
                    Accounts.Change(accounts =>
                    {
                        XElement group = Accounts.Named(accounts.Elements("Group"), Name).First();
                        if (Accounts.Named(group.Elements("Member"), member).Any())
                        {
                            throw new TargetInvocationException(new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562)));
                        }
                        group.Add(new XElement("Member", new XAttribute("Name", member)));
                    });
                    break;
                // Any other method name throws NotSupportedException here, whereas the real Invoke
                // hands any name to the ADSI object.
                default:
                    throw new NotSupportedException(methodName);
            }
            return null;
        }

        public void CommitChanges()
        {
            Accounts.Change(accounts =>
            {
                XElement stored = Accounts.Named(accounts.Elements(), Name).FirstOrDefault();
                if (stored == null)
                {
                    accounts.Add(account);
                }
                else if (isNew && SchemaClassName == "Group")
                {
                    throw new COMException("The specified local group already exists.", unchecked((int)0x80070563));
                }
                else if (isNew)
                {
                    throw new COMException("The account already exists.", unchecked((int)0x800708B0));
                }
                else
                {
                    stored.ReplaceAttributes(account.Attributes());
                }
            });
            isNew = false;
        }
    }
}
