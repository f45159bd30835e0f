// Stand-in for Windows' local account database as ADSI's WinNT provider serves it. The accounts live in
// one XML file: the one named by the environment variable WINNT_ACCOUNTS, else accounts.xml in the
// working directory. One element per account, named after its class, its properties as attributes,
// a group's members as Member child elements.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    internal static class Accounts
    {
        private static string FileName
        {
            get { return Environment.GetEnvironmentVariable("WINNT_ACCOUNTS") ?? "accounts.xml"; }
        }

        internal static XElement Load()
        {
            return File.Exists(FileName) ? XElement.Load(FileName) : new XElement("Accounts");
        }

        internal static void Change(Action<XElement> change)
        {
            XElement accounts = Load();
            change(accounts);
            accounts.Save(FileName);
        }

        /// <summary>
        /// Returns the accounts or members with the given name (account names ignore case).
        /// </summary>
        internal static IEnumerable<XElement> Named(IEnumerable<XElement> elements, string name)
        {
            return elements.Where(a => String.Equals((string)a.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
