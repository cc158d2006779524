using System.Security.AccessControl;
using FileAuthorityDesigner.Core;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ACL の表の「適用先」列の文言（Explorer と同じ）。
    internal static class RightsText
    {
        /// <summary>E.g. "This folder, subfolders and files", with the NoPropagateInherit note when set.</summary>
        public static string AppliesTo(InheritanceFlags inheritance, PropagationFlags propagation)
        {
            // NoPropagateInherit means something only on an entry that is inherited below.
            bool IsNoPI = inheritance != InheritanceFlags.None
                          && (propagation & PropagationFlags.NoPropagateInherit) != 0;
            return ExplorerView.AppliesToText(RightsChoices.AppliesToIndexOf(inheritance, propagation), IsNoPI);
        }
    }
}
