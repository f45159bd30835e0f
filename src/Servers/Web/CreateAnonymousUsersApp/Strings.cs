namespace Obrotro.Ica.Tools.CreateAnonymousUsersApp
{
    /// <summary>
    /// The texts the program puts on the accounts it creates.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// The description of each Anonymous user account.
        /// </summary>
        internal const string AnonymousUsersComment = "Anonymous user account for Obrotro ICA web access";

        /// <summary>
        /// The description of the Anonymous group.
        /// </summary>
        internal const string AnonymousUsersGroupComment = "Anonymous users for Obrotro ICA web access";
    }
}
