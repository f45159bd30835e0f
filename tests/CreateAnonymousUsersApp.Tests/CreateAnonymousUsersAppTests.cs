using System;
using System.IO;
using Xunit;

namespace Obrotro.Ica.Tools.CreateAnonymousUsersApp.Tests
{
    public class CreateAnonymousUsersAppTests
    {
        private const string Usage = "Usage:";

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
                typeof(CreateAnonymousUsersApp).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void BadArgumentsPrintTheErrorAndTheUsage()
        {
            string output = Run("/NumUsers", "100");
            Assert.StartsWith("Error: Maximum Anonymous Users is 99", output);
            Assert.Contains(Usage, output);

            foreach (string[] args in new[] { new[] { "/Unknown" }, new[] { "/NumUsers" } })
            {
                output = Run(args);
                Assert.StartsWith("Error: Invalid number for command line parameters", output);
                Assert.Contains(Usage, output);
            }
        }
    }
}
