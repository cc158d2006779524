using System.Security.AccessControl;

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// The access rule dialog's option lists (which node applies the rule to, allow
    /// vs deny).
    /// </summary>
    internal static class AccessRuleChoices
    {
        public const int ApplyOntoEnd_Directory = 6;
        public const int ApplyOntoEnd_File = 7;
        public const int ApplyOntoDefault_Directory = 1;
        public const int ApplyOntoDefault_File = 7;

        public static string[] ApplyOntoItems => Messages.MessageArray(1088);
        public static string[] AccessControlTypeItems => Messages.MessageArray(1089);

        /// <summary>
        /// Only index 0 yields Allow; any other value, negative or past the end of the list
        /// included, yields Deny.
        /// </summary>
        public static AccessControlType GetAccessControlType(int index) =>
            0 == index ? AccessControlType.Allow : AccessControlType.Deny;
    }
}
