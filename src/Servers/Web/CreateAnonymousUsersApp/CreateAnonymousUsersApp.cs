/*
 * Creates or deletes a numbered set of local Windows accounts through the WinNT directory
 * provider. Main passes the command line to ParseArguments, which yields a remove flag and a
 * count. The creation path first creates or finds the local Anonymous group. Then, for each index,
 * it looks up an account named Anon plus a three-digit index, creates it if absent, and adds it to
 * that group. The removal path deletes accounts with the same names. Existing groups, accounts and
 * memberships are accepted, so creation can be run again.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Web.Security;
using System.Globalization;

namespace Obrotro.Ica.Tools.CreateAnonymousUsersApp
{
    public sealed class CreateAnonymousUsersApp
    {
        private const int DefaultAnonUsers = 15;
        /// <summary>
        /// Indices run from 0 to count minus one, so the maximum gives names Anon000 through
        /// Anon098 and the three-digit format always fits.
        /// </summary>
        private const int MaxAnonUsers = 99;

        static int Main(string[] args)
        {
            int numAnonUsers;
            int success = 1;

            bool remove;

            // When parsing fails, the usage text has already been printed and neither action runs.
            if (ParseArguments(args, out remove, out numAnonUsers))
            {
                if (!remove)
                {
                    CreateAnonymousUsers(numAnonUsers);
                }
                else
                {
                    RemoveAnonymousObrotroAccounts(numAnonUsers);
                }
            }
            return success;
        }

        private static bool ParseArguments(string[] args, out bool remove, out int numAnonUsers)
        {
            remove = false;
            numAnonUsers = DefaultAnonUsers;

            // With no arguments the defaults stand: create DefaultAnonUsers accounts.
            if (args.Length == 0)
            {
                return true;
            }

            string error = null;
            // The loop stops at the first error. Flags may appear in any order and case, so
            // "/numusers 5 /REMOVE" gives numAnonUsers 5 and remove true.
            for (int i = 0; i < args.Length && error == null; i++)
            {
                if (String.Compare(args[i], "/Remove", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    remove = true;
                }
                else if (String.Compare(args[i], "/NumUsers", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (i + 1 < args.Length)
                    {
                        // The pre-increment consumes the value, so the next iteration starts after
                        // it; only the upper bound is checked here.
                        numAnonUsers = Convert.ToInt32(args[++i]);
                        if (numAnonUsers > MaxAnonUsers)
                        {
                            error = String.Format("Maximum Anonymous Users is {0}", MaxAnonUsers);
                        }
                    }
                    else
                    {
                        error = String.Format("Invalid number for command line parameters");
                    }
                }
                else
                {
                    // Any unrecognised token, including a number not preceded by /NumUsers, is an
                    // error.
                    error = String.Format("Invalid number for command line parameters");
                }
            }

            if (error != null)
            {
                Console.WriteLine(String.Format("Error: {0}", error));
                Console.WriteLine("Usage:");
                Console.WriteLine("  CreateAnonymousUsersApp.exe");
                Console.WriteLine("                              /NumUsers - the number of Anonymous Users to add or remove. (default {0}, Maximum {1})", DefaultAnonUsers, MaxAnonUsers);
                Console.WriteLine("                              /Remove - remove the Anonymous Users.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method creates the user accounts.
        /// </summary>
        /// <param name="numAnonUsers"></param>
        public static void CreateAnonymousUsers(int numAnonUsers)
        {
            try
            {
                // Binding with the ,computer class names the local machine object, whose Children
                // collection holds its users and groups.
                DirectoryEntry ad = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
                DirectoryEntry anonGroup = CreateAnonymousGroup(ad);

                for (int i = 0; i < numAnonUsers; i++)
                {
                    // Index 7 gives Anon007; the removal method builds names the same way, so the
                    // two must stay in step.
                    string anonUser = "Anon" + i.ToString("000");

                    // See if this user already exists, get back the directory entry for it
                    DirectoryEntry newUser = UserExists(anonUser);

                    //if user doesn't exist, create it
                    if (newUser == null)
                    {
                        newUser = AddLocalUser(anonUser, ad);
                    }
                    // This runs for new and pre-existing accounts alike, so a rerun adds any
                    // account that is not yet a member.
                    AddUserToGroup(anonUser, newUser, anonGroup);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // The message is printed and the exception rethrown, so the first failing account
                // stops all the remaining ones.
                throw;
            }
        }

        private static void AddUserToGroup(string anonUser, DirectoryEntry newUser, DirectoryEntry anonGroup)
        {
            try
            {
                if (newUser != null)
                {
                    // The group's Add method is given the member's ADsPath string rather than the
                    // entry object.
                    anonGroup.Invoke("Add", new object[] { newUser.Path.ToString(CultureInfo.InvariantCulture) });
                }
            }
            catch (Exception e)
            {
                // Invoke reports COM failures wrapped in another exception, so the error code is
                // read from the inner exception.
                COMException err = (COMException)e.InnerException;
                //Already being a member of the group is fine
                if (err.ErrorCode == unchecked((int)0x80070562))
                {
                    Console.WriteLine("User " + anonUser + " is already a member of the Anonymous group");
                }
                else
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
        }

        private static DirectoryEntry AddLocalUser(string anonUser, DirectoryEntry ad)
        {
            DirectoryEntry newUser;
            try
            {
                // Children.Add only prepares the entry; the password, description and flags set
                // below are saved together by CommitChanges.
                newUser = ad.Children.Add(anonUser, "user");

                string generatedPassword = Membership.GeneratePassword(12, 1);    // at least one non-alphanumeric character

                newUser.Invoke("SetPassword", new object[] { generatedPassword });
                newUser.Invoke("Put", new object[] { "Description", Strings.AnonymousUsersComment });

                int val = 0;
                int ADS_UF_SCRIPT = 0x0001;
                int ADS_UF_NORMAL_ACCOUNT = 0x0200;
                int ADS_UF_DONT_EXPIRE_PASSWD = 0x10000;
                int ADS_UF_PASSWD_CANT_CHANGE = 0x0040;

                // The four flags OR together to 0x10241, which Put stores as UserFlags.
                val = val | ADS_UF_SCRIPT;
                val = val | ADS_UF_NORMAL_ACCOUNT;
                val = val | ADS_UF_DONT_EXPIRE_PASSWD;
                val = val | ADS_UF_PASSWD_CANT_CHANGE;

                newUser.Invoke("Put", new object[] { "UserFlags", val });
                newUser.CommitChanges();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            Console.WriteLine("Added user account " + anonUser + ".");

            return newUser;
        }

        private static DirectoryEntry CreateAnonymousGroup(DirectoryEntry ad)
        {
            DirectoryEntry anonGroup;
            try
            {
                // Unlike AddUserToGroup, the caught exception itself is cast here. When the
                // existing-group case matches, the group is looked up instead, and its Description
                // is left as it was.
                anonGroup = ad.Children.Add("Anonymous", "group");
                anonGroup.Invoke("Put", new object[] { "Description", Strings.AnonymousUsersGroupComment });

                // Save the changes to the local computer
                anonGroup.CommitChanges();
            }
            catch (Exception e)
            {
                COMException ce = (COMException)e;
                //The Anonymous group already existing is OK
                if (ce.ErrorCode == unchecked((int)0x80070563))
                {
                    anonGroup = ad.Children.Find("Anonymous", "group");
                }
                else
                {
                    Console.WriteLine(e);
                    throw;
                }

            }

            return anonGroup;
        }

        /// <summary>
        /// This method returns the AD object if a local user with the specified name exists, null otherwise.
        /// </summary>
        /// <param name="userName">Account name</param>
        /// <returns></returns>
        private static DirectoryEntry UserExists(string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }

            // This binds to the machine root and walks every child, keeping only entries whose
            // schema class is User. Names compare case-insensitively, so ANON001 matches Anon001.
            // Each call scans the whole list, so creating n accounts scans it n times.
            DirectoryEntry ad = new DirectoryEntry("WinNT://" + Environment.MachineName);

            foreach (DirectoryEntry user in ad.Children)
            {
                if (user.SchemaClassName == "User")
                {

                    if (userName.ToLower() == user.Name.ToLower())
                    {
                        return user;
                    }
                }
            }
            return null;
        }

        public static void RemoveAnonymousObrotroAccounts(int numAnonUsers)
        {
            try
            {
                DirectoryEntry ad = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");

                DirectoryEntries childrens = ad.Children;
                for (int i = 0; i < numAnonUsers; i++)
                {
                    string anonUsername = "Anon" + i.ToString("000");
                    DirectoryEntry user = null;
                    try
                    {
                        // Find is given only the name, so any child with that name is matched. A
                        // lookup failure, such as a missing account, skips that index.
                        user = childrens.Find(anonUsername);
                    }
                    catch
                    {
                        continue;
                    }
                    Console.WriteLine("Removing " + user.Name + " Anonymous user account");
                    // Only the numbered accounts are removed; the Anonymous group is left in
                    // place.
                    childrens.Remove(user);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
