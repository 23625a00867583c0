using System.Security.Principal;

namespace App
{
    /// <summary>
    /// Checks whether a caller's SID is the Local Service account.
    /// </summary>
    internal static class LocalServiceAccount
    {
        /// <summary>
        /// Well-known SID S-1-5-19 (Local Service).
        /// </summary>
        public const string LocalServiceSid = "S-1-5-19";

        /// <summary>
        /// Whether the given SID is the Local Service account. A null
        /// identifier returns false.
        /// </summary>
        public static bool IsLocalService(SecurityIdentifier? sid)
        {
            // Exact ordinal string match. Any other account, including other service accounts,
            // returns false.
            return sid != null
                && sid.Value == LocalServiceSid;
        }
    }
}
