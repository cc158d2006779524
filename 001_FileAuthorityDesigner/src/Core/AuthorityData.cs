/*
 * Holds the options, live counters and final outcome of an authority-list run.
 * AuthorityListSettings copies its options from and back to a FADConVal configuration object,
 * clamping the two numeric levels into their constant ranges only when loading. SameConditions
 * reports whether two settings agree on every option that this mapping carries.
 * AuthorityListProgress holds counters that change during a run, and AuthorityListResult holds the
 * final status, the built workbook and its counts.
 */
using System;
using FileAuthorityDesigner.Security;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Options for one run; field initializers are the defaults that FromConfig returns unchanged
    /// when no configuration is given.
    /// </summary>
    internal sealed class AuthorityListSettings
    {
        public string TargetPath;

        /// <summary>
        /// The default equals MAX_TREELEVEL, the top of the allowed range.
        /// </summary>
        public int TreeLevel = 9999;

        public bool OutputFile = true;

        public bool OutputTree = true;

        public bool OutputTimeStamp = true;

        public bool OutputSize = true;

        public bool OutputAuthority = true;

        public bool ShareFolder = false;

        public bool AuthoritySort = true;

        public bool UserMatrix = false;

        public bool ReverseLookup = false;

        public bool ReverseLookupInherited = false;

        public bool OutputInherited = true;

        /// <summary>
        /// The default of 2 lies inside the MIN_KEEPLEVEL to MAX_KEEPLEVEL range of 1 to 41.
        /// </summary>
        public int KeepLevel = 2;

        public bool CheckPassword = false;

        public bool ExplorerOrder = true;

        public bool IncludeHidden = true;

        public bool LicencePassed;

        public bool CommandLine = false;

        public bool ExplorerNames = false;

        public bool ExplorerSheet = false;


        public string ProductVersion = "";

        public bool KeepHistory = true;


        // Constants.
        public const int MIN_TREELEVEL = 0;

        public const int MIN_KEEPLEVEL = 1;

        public const int MAX_TREELEVEL = 9999;

        public const int MAX_KEEPLEVEL = 41;


        public Func<bool> AskSortAfterCancel;


        /// <summary>
        /// Builds settings from a configuration object by copying each checkbox and numeric value.
        /// A null configuration yields the field defaults rather than an error.
        /// </summary>
        public static AuthorityListSettings FromConfig(FADConVal conval)
        {
            AuthorityListSettings settings = new AuthorityListSettings();
            if (conval == null)
            {
                return settings;
            }
            settings.OutputFile = conval.CheckBoxOutputFile;
            settings.OutputTree = conval.CheckBoxOutputTree;
            settings.OutputTimeStamp = conval.CheckBoxOutputTimeStamp;
            settings.OutputSize = conval.CheckBoxOutputSize;
            settings.OutputAuthority = conval.CheckBoxOutputAutholity;
            settings.ShareFolder = conval.CheckBoxOutputShareFolder;
            settings.AuthoritySort = conval.CheckBoxOutputAutholitySort;
            settings.UserMatrix = conval.CheckBoxOutputUserMatrix;
            settings.ReverseLookup = conval.CheckBoxOutputReverseLookup;
            settings.ReverseLookupInherited = conval.CheckBoxOutputReverseLookupInherited;
            // Clamps into 0..9999, so a stored 12000 becomes 9999 and -3 becomes 0.
            settings.TreeLevel = Math.Max(MIN_TREELEVEL, Math.Min(MAX_TREELEVEL, conval.NumericUpDownOutputTreeLevel));
            // The configuration stores an omit flag while the settings store an output flag, so
            // the value is inverted here and again in ToConfig.
            settings.OutputInherited = !conval.CheckBoxOutputOmitInherited;
            // Clamps into 1..41, so a stored 0 becomes 1 and 50 becomes 41.
            settings.KeepLevel = Math.Max(MIN_KEEPLEVEL, Math.Min(MAX_KEEPLEVEL, conval.NumericUpDownOutputKeepLevel));
            settings.CheckPassword = conval.CheckBoxOutputPassword;
            settings.ExplorerOrder = conval.CheckBoxOutputExplorerOrder;
            settings.IncludeHidden = conval.CheckBoxOutputHidden;
            settings.ExplorerSheet = conval.CheckBoxOutputExplorerSheet;
            settings.ExplorerNames = conval.CheckBoxOutputExplorerNames;
            return settings;
        }


        /// <summary>
        /// Compares only the options carried by FromConfig and ToConfig. TargetPath, LicencePassed,
        /// CommandLine, ProductVersion and KeepHistory are not compared, so settings that differ
        /// only in those count as the same. Both arguments must be non-null, or the first member
        /// access throws.
        /// </summary>
        public static bool SameConditions(AuthorityListSettings a, AuthorityListSettings b)
        {
            return a.OutputFile == b.OutputFile
                && a.OutputTree == b.OutputTree
                && a.OutputTimeStamp == b.OutputTimeStamp
                && a.OutputSize == b.OutputSize
                && a.OutputAuthority == b.OutputAuthority
                && a.ShareFolder == b.ShareFolder
                && a.AuthoritySort == b.AuthoritySort
                && a.UserMatrix == b.UserMatrix
                && a.ReverseLookup == b.ReverseLookup
                && a.ReverseLookupInherited == b.ReverseLookupInherited
                && a.TreeLevel == b.TreeLevel
                && a.OutputInherited == b.OutputInherited
                && a.KeepLevel == b.KeepLevel
                && a.CheckPassword == b.CheckPassword
                && a.ExplorerOrder == b.ExplorerOrder
                && a.IncludeHidden == b.IncludeHidden
                && a.ExplorerSheet == b.ExplorerSheet
                && a.ExplorerNames == b.ExplorerNames;
        }


        /// <summary>
        /// Writes settings back into the configuration, mirroring FromConfig field by field. It
        /// does nothing if either argument is null.
        /// </summary>
        public static void ToConfig(AuthorityListSettings settings, FADConVal conval)
        {
            if (settings == null || conval == null)
            {
                return;
            }
            conval.CheckBoxOutputFile = settings.OutputFile;
            conval.CheckBoxOutputTree = settings.OutputTree;
            conval.CheckBoxOutputTimeStamp = settings.OutputTimeStamp;
            conval.CheckBoxOutputSize = settings.OutputSize;
            conval.CheckBoxOutputAutholity = settings.OutputAuthority;
            conval.CheckBoxOutputShareFolder = settings.ShareFolder;
            conval.CheckBoxOutputAutholitySort = settings.AuthoritySort;
            conval.CheckBoxOutputUserMatrix = settings.UserMatrix;
            conval.CheckBoxOutputReverseLookup = settings.ReverseLookup;
            conval.CheckBoxOutputReverseLookupInherited = settings.ReverseLookupInherited;
            // No clamping happens on this path. A level set directly on the settings outside its
            // range is stored unchanged and only clamped when it is loaded again.
            conval.NumericUpDownOutputTreeLevel = settings.TreeLevel;
            // Inverted back to the configuration's omit form, so a FromConfig then ToConfig round
            // trip keeps the original flag.
            conval.CheckBoxOutputOmitInherited = !settings.OutputInherited;
            conval.NumericUpDownOutputKeepLevel = settings.KeepLevel;
            conval.CheckBoxOutputPassword = settings.CheckPassword;
            conval.CheckBoxOutputExplorerOrder = settings.ExplorerOrder;
            conval.CheckBoxOutputHidden = settings.IncludeHidden;
            conval.CheckBoxOutputExplorerSheet = settings.ExplorerSheet;
            conval.CheckBoxOutputExplorerNames = settings.ExplorerNames;
        }
    }

    /// <summary>
    /// Snapshot of a run in progress, with counters matching those later copied into
    /// AuthorityListResult.
    /// </summary>
    internal sealed class AuthorityListProgress
    {
        public AuthorityListStage Stage;

        public string CurrentPath;

        public long Visited;

        public long Total = -1;

        public long Rows;

        public long Omitted;

        public long Errors;

        public long Password;

        public int PendingAccounts;

        public TimeSpan Elapsed;

        public bool IsCancelRequested;
    }

    /// <summary>
    /// Outcome of a run: its status, any exception and message, the workbook produced, and the
    /// final counters.
    /// </summary>
    internal sealed class AuthorityListResult
    {
        public AuthorityListStatus Status;

        public Exception Error;

        public string Message;

        public XWorkbook Workbook;

        public object SheetLock;

        public string TargetPath;

        public bool IsTruncated;

        /// <summary>
        /// Reports false when no workbook was produced; otherwise it returns the workbook's own
        /// flag.
        /// </summary>
        public bool IsOverExcelLimit => Workbook != null && Workbook.IsOverExcelLimit;

        public long Visited;

        public long Rows;

        public long Omitted;

        public long Errors;

        public long Password;

        public TimeSpan Elapsed;
    }
}
