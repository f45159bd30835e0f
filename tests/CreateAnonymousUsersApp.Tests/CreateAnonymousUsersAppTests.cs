using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Obrotro.Ica.Tools.CreateAnonymousUsersApp.Tests
{
    public class CreateAnonymousUsersAppTests : IDisposable
    {
        private const string Usage = "Usage:";

        private readonly string accountsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        /// <summary>
        /// Each test runs on a fresh account file of the WinNT stand-in.
        /// </summary>
        public CreateAnonymousUsersAppTests()
        {
            Environment.SetEnvironmentVariable("WINNT_ACCOUNTS", accountsFile);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file was never created, which is the case after
            // a run that only rejects its arguments.
            File.Delete(accountsFile);
        }

        /// <summary>
        /// Starts the program through its entry point, as a user does, and returns what it prints.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main receives the argument array as its single parameter. Anything it throws
                // comes back wrapped in TargetInvocationException.
                typeof(CreateAnonymousUsersApp).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps a throwing run from leaving later output captured in
                // this writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void BadArgumentsPrintTheErrorAndTheUsage()
        {
            // 100 is one more than the limit that the message names.
            string output = Run("/NumUsers", "100");
            Assert.StartsWith("Error: Maximum Anonymous Users is 99", output);
            Assert.Contains(Usage, output);

            // An unknown switch and a /NumUsers with no number both give the same generic message.
            foreach (string[] args in new[] { new[] { "/Unknown" }, new[] { "/NumUsers" } })
            {
                output = Run(args);
                Assert.StartsWith("Error: Invalid number for command line parameters", output);
                Assert.Contains(Usage, output);
            }
            Assert.False(File.Exists(accountsFile));
        }

        private static string[] Names(XElement accounts, string elementName)
        {
            // Descendants also finds the Member elements nested in a group, in document order.
            return accounts.Descendants(elementName).Select(e => (string)e.Attribute("Name")).ToArray();
        }

        [Fact]
        public void CreateMakesTheGroupAndItsUsers()
        {
            // Three users are named Anon000 to Anon002, so the last one added is Anon002.
            Assert.Contains("Added user account Anon002.", Run("/NumUsers", "3"));

            XElement accounts = XElement.Load(accountsFile);
            XElement group = accounts.Element("Group");
            Assert.Equal("Anonymous", (string)group.Attribute("Name"));
            Assert.Equal(Strings.AnonymousUsersGroupComment, (string)group.Attribute("Description"));
            string[] anonUsers = { "Anon000", "Anon001", "Anon002" };
            Assert.Equal(anonUsers, Names(accounts, "Member"));
            Assert.Equal(anonUsers, Names(accounts, "User"));
            foreach (XElement user in accounts.Elements("User"))
            {
                Assert.Equal(Strings.AnonymousUsersComment, (string)user.Attribute("Description"));
                Assert.Equal(0x10241, (int)user.Attribute("UserFlags"));
                Assert.Equal(12, ((string)user.Attribute("Password")).Length);
            }
        }

        [Fact]
        public void CreateAgainAddsNoUser()
        {
            Run("/NumUsers", "3");
            string output = Run("/NumUsers", "3");

            Assert.DoesNotContain("Added user account", output);
            Assert.Contains("User Anon000 is already a member of the Anonymous group", output);
            XElement accounts = XElement.Load(accountsFile);
            // The failed second commit leaves the first group as the only one.
            Assert.Single(accounts.Elements("Group"));
            Assert.Equal(3, accounts.Elements("User").Count());
        }

        [Fact]
        public void RemoveDeletesTheUsersThatExist()
        {
            Run("/NumUsers", "2");
            // Only Anon000 and Anon001 exist, so asking for three shows that the missing Anon002
            // is skipped silently.
            string output = Run("/Remove", "/NumUsers", "3");

            Assert.Contains("Removing Anon000 Anonymous user account", output);
            Assert.Contains("Removing Anon001 Anonymous user account", output);
            Assert.DoesNotContain("Anon002", output);
            XElement accounts = XElement.Load(accountsFile);
            Assert.Empty(Names(accounts, "User"));
            Assert.Empty(accounts.Element("Group").Elements());
        }
    }
}
