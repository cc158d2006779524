using System;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// ユーザー一覧の検索の条件
    /// </summary>
    internal sealed class UserListSettings
    {
        /// <summary>
        /// True searches the domain through LDAP, false the computer through WinNT.
        /// </summary>
        public bool IsDomain;

        public string ServerNameFixed;

        public string DomainOrMachineName;

        public string SearchWord;

        public string FilterOU;

        /// <summary>
        /// True matches the search word against the account name, false against the display name.
        /// </summary>
        public bool SearchByAccount;

        public bool Group;

        public bool User;

        public bool Other;

        public bool WellKnown;

        public bool IsContainComputer;

        public bool DisplayPath;

        public bool DisplayDetail;

        public bool UserMatrix;

        public int MaxRow;

        public bool LicencePassed;
    }

    internal enum UserListStage
    {
        /// <summary>
        /// The value a run holds while it searches, before the account lookups are waited for.
        /// </summary>
        Searching,
        Accounts,
        Finishing,
        Done,
    }

    internal enum UserListStatus
    {
        Completed,
        Cancelled,
        Failed,
    }

    internal sealed class UserListProgress
    {
        public UserListStage Stage;

        public int Found;

        public int PendingAccounts;

        public TimeSpan Elapsed;

        public bool IsCancelRequested;
    }

    internal sealed class UserListResult
    {
        public UserListStatus Status;

        public Exception Error;

        public string Message;

        public XWorkbook Workbook;

        public object SheetLock;

        public int Found;

        public bool IsSorted;

        public TimeSpan Elapsed;
    }

    /// <summary>
    /// ユーザー一覧の 1 行（シートに書いた値を読んだもの）
    /// </summary>
    internal sealed class UserListEntry
    {
        /// <summary>
        /// The row's position in the order the accounts were found.
        /// </summary>
        public int Position;

        /// <summary>
        /// The sheet's sort keys: the group/user order, the group or user text and the account.
        /// </summary>
        public object SortKey0;
        public object SortKey1;
        public object SortKey2;

        public string GroupOrUser;
        public string Account;
        public string Name;
        public string Description;
        public string Path;
        public string Disabled;
        public string LastLogon;

        public static string Text(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// The order the sheet sort gives (the three keys as Excel sorts them); equal keys keep
        /// the found order.
        /// </summary>
        public static int Compare(UserListEntry a, UserListEntry b)
        {
            int n = XSheet.CompareForSort(a.SortKey0, b.SortKey0);
            if (n == 0)
                n = XSheet.CompareForSort(a.SortKey1, b.SortKey1);
            if (n == 0)
                n = XSheet.CompareForSort(a.SortKey2, b.SortKey2);
            return n != 0 ? n : a.Position.CompareTo(b.Position);
        }
    }
}
