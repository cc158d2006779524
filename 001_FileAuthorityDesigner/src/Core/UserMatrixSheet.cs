/*
 * Builds a user-matrix worksheet with one row per account: its identity, its disabled and
 * last-logon state, and "m" or "o" marks in a column for each account it has as a member or
 * belongs to. The constructor first widens the template header with two logon columns. AddRow
 * writes each row while holding the host's sheet lock, but releases the lock while it fetches
 * memberships and resolves column keys. AddColumn then gives each new column key the next free
 * column through htUserSids. UserMatrixColumnKeys turns a name or DN into a key, using the SID for
 * domain SIDs so that different spellings of one domain account share a column. Sort reorders the
 * sheet and then calls Format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    internal sealed class UserMatrixSheet
    {
        public const int COL_FREEZEPANE = 3;
        public const int COL_DISABLED = 6;
        public const int COL_LASTLOGON = 7;
        /// <summary>
        /// First account column. AddColumn and Sort use the literal 8, which equals this value, so
        /// the two must change together.
        /// </summary>
        public const int COL_ACCOUNT = 8;

        private const int ROW_LOGON_NOTE = 2;
        /// <summary>
        /// First header row whose style AddLogonColumns copies into the new logon columns.
        /// </summary>
        private const int ROW_LOGON_BAND = 3;

        /// <summary>
        /// Limit on distinct account columns. Once htUserSids holds this many keys, further new
        /// keys are all marked "MAX" in column 10008 (10000 + 8).
        /// </summary>
        private const int MAX_COL_ACCOUNT = 10000;

        /// <summary>
        /// "m" marks a member of the row's account, "o" a group the row's account belongs to, and
        /// "MAX" a key that found no free column.
        /// </summary>
        private const string CELL_MARK_MEMBER = "m";
        private const string CELL_MARK_MEMBEROF = "o";
        private const string CELL_MARK_MAX = "MAX";

        private readonly ThreadParamUserList m_param;
        private readonly string m_strServerName_FileRoot;
        private readonly IUserMatrixHost m_host;
        private readonly bool m_IsNoColor;
        private readonly UserMatrixColumnKeys m_columnKeys;

        /// <summary>
        /// Format raises any header row shorter than HEADER_ROW_HEIGHT up to that height, and uses
        /// DEFAULT_ROW_HEIGHT for all other rows.
        /// </summary>
        public const double DEFAULT_ROW_HEIGHT = 13.5;
        public const double HEADER_ROW_HEIGHT = 11.25;

        public UserMatrixSheet(ThreadParamUserList param, string strServerName_FileRoot, IUserMatrixHost host, bool IsNoColor)
        {
            m_param = param;
            m_strServerName_FileRoot = strServerName_FileRoot;
            m_host = host;
            m_IsNoColor = IsNoColor;
            m_columnKeys = new UserMatrixColumnKeys(LookupSid);

            // Logon columns are added only when a template sheet exists.
            if (param != null && param.xsInfo != null && param.xsInfo.listWorkSheet != null)
            {
                AddLogonColumns(param.xsInfo.listWorkSheet, param.xsInfo.ntemplateHeaderRangeRowCount);
            }
        }

        /// <summary>
        /// Inserts two columns at index 6, which become Disabled (6) and LastLogon (7) and shift
        /// later template columns right. Header rows from 3 up to nHeaderRows-1 copy column 5's
        /// style, and the labels go in the last header row. For example, with nHeaderRows = 8, rows
        /// 3..7 are styled and the labels go in row 7.
        /// </summary>
        internal static void AddLogonColumns(XSheet sheet, int nHeaderRows)
        {
            if (nHeaderRows <= 0) return;

            sheet.InsertColumns(COL_DISABLED, 2);

            for (int r = ROW_LOGON_BAND; r < nHeaderRows; r++)
            {
                int nStyle = sheet.GetStyle(r, 5);
                sheet.SetStyle(r, COL_DISABLED, nStyle);
                sheet.SetStyle(r, COL_LASTLOGON, nStyle);
            }

            sheet.Cells[nHeaderRows - 1, COL_DISABLED].Value = Messages.Message(10319);
            sheet.Cells[nHeaderRows - 1, COL_LASTLOGON].Value = Messages.Message(10333);
            sheet.SetColumnWidth(COL_DISABLED, COL_DISABLED, 8.0);
            sheet.SetColumnWidth(COL_LASTLOGON, COL_LASTLOGON, 17.0);

            // The note in cell (2,0) is written only when the header has more than three rows.
            if (nHeaderRows > ROW_LOGON_BAND)
                sheet.Cells[2, 0].Value = Messages.Message(11178);
        }

        /// <summary>
        /// Resolves a DN or an account name through the cached directory lookups. It returns null
        /// when nothing is found, when the data type is None, or when the identity is not a
        /// SecurityIdentifier.
        /// </summary>
        private SecurityIdentifier LookupSid(string strNTAccount_OR_strLDAP_DN_Full)
        {
            AccountProperty property;
            if (AccountName.IsDistinguishedName(strNTAccount_OR_strLDAP_DN_Full))
            {
                property = AccountDirectory.GetPropertyByDNCached(strNTAccount_OR_strLDAP_DN_Full);
            }
            else
            {
                property = AccountDirectory.GetPropertyByAccountCached(strNTAccount_OR_strLDAP_DN_Full, m_strServerName_FileRoot);
            }
            if (property == null || property.GetDataType() == AccountProperty.DataType.None) return null;
            return property.IdentityReference as SecurityIdentifier;
        }

        /// <summary>
        /// Resolves the column keys of every member and member-of entry ahead of AddRow, so that
        /// AddRow's later lookups are cache hits. Errors are logged and swallowed.
        /// </summary>
        public void PrepareColumnKeys(AccountProperty property)
        {
            if (property == null || !m_param.IsBoxUserMatrix) return;
            try
            {
                ArrayList members = property.GetMembers();
                ArrayList memberOf = property.GetMemberOfs();
                if (members != null)
                {
                    foreach (string strNTAccount_OR_strLDAP_DN_Full in members) m_columnKeys.Get(strNTAccount_OR_strLDAP_DN_Full);
                }
                if (memberOf != null)
                {
                    foreach (string strNTAccount_OR_strLDAP_DN_Full in memberOf) m_columnKeys.Get(strNTAccount_OR_strLDAP_DN_Full);
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
            }
        }

        private void GetLock_wbv()
        {
            Monitor.Enter(m_host.SheetLock);
        }

        /// <summary>
        /// The IsEntered check makes a release without ownership a no-op instead of throwing
        /// SynchronizationLockException.
        /// </summary>
        private void ReleaseLock_wbv()
        {
            if (Monitor.IsEntered(m_host.SheetLock))
            {
                Monitor.Exit(m_host.SheetLock);
            }
        }

        public void WriteConditions(string strServerName_Fixed, decimal nMaxRow)
        {
            // The row counter is reset outside the lock, before the header cells are written.
            m_param.xsInfo.IDX_RowCount = 0;
            GetLock_wbv();
            try
            {
                m_param.xsInfo.listWorkSheet.Cells[0, 3].Value = strServerName_Fixed;
                m_param.xsInfo.listWorkSheet.Cells[1, 3].Value = AccountDirectory.ThisPCDomainName;
                m_param.xsInfo.listWorkSheet.Cells[0, 5].Value = DateTime.Now;
                m_param.xsInfo.listWorkSheet.Cells[1, 5].Value = nMaxRow;
            }
            finally
            {
                ReleaseLock_wbv();
            }
        }

        /// <summary>
        /// The sheet row is nPos plus the header height. For example, with 8 header rows, nPos 0
        /// writes row 8.
        /// </summary>
        public void AddRow(int nPos)
        {
            int nRow = nPos + m_param.xsInfo.ntemplateHeaderRangeRowCount;
            XSheet sheet = m_param.xsInfo.listWorkSheet;
            GetLock_wbv();
            try
            {
                // An account that could not be resolved gets sort value 99, an error message, its
                // name and its server, and no logon or membership cells.
                if (m_param.m_cad_NTAccountProperty == null)
                {
                    sheet.Cells[nRow, 0].Value = 99;
                    sheet.Cells[nRow, 1].Value = Messages.Message(AccountColumns.CannotSearchMessageId(m_param.strNTAccount_LongName_Fixed)) + " (@CaD_FormBase500_SpreadGear_UserMatrix.DispalyGroupName.UserMatrix_AddRow)";
                    sheet.Cells[nRow, 2].Value = m_param.strNTAccount_LongName_Fixed;
                    sheet.Cells[nRow, 3].Value = m_param.strServerName_Fixed;
                    return;
                }

                System.Drawing.Color ntaColor = OutputColors.GroupOrUser(m_param.m_cad_NTAccountProperty);
                // Fill is applied to the first three cells only when a colour exists and colour
                // output is enabled.
                if (ntaColor != System.Drawing.Color.Empty && !m_IsNoColor)
                {
                    sheet.Cells[nRow, 0].Interior.Color = ntaColor;
                    sheet.Cells[nRow, 1].Interior.Color = ntaColor;
                    sheet.Cells[nRow, 2].Interior.Color = ntaColor;
                }
                sheet.Cells[nRow, 0].Value = m_param.m_cad_NTAccountProperty.GroupUserSortOrder;
                sheet.Cells[nRow, 1].Value = m_param.m_cad_NTAccountProperty.GroupOrUserName;
                sheet.Cells[nRow, 2].Value = m_param.m_cad_NTAccountProperty.LongNameFixed;
                sheet.Cells[nRow, 3].Value = m_param.m_cad_NTAccountProperty.FullName;
                if (m_param.IsDiplayDetail)
                {
                    sheet.Cells[nRow, 4].Value = m_param.m_cad_NTAccountProperty.Description;
                }
                if (m_param.IsDiplayPath)
                {
                    sheet.Cells[nRow, 5].Value = m_param.m_cad_NTAccountProperty.Path;
                }

                bool? bDisabled;
                DateTime? tLastLogon;
                bool bNotAvailable;
                m_param.m_cad_NTAccountProperty.ReadLogon(out bDisabled, out tLastLogon, out bNotAvailable);
                // Empty logon texts become null so the cell stays blank.
                sheet.Cells[nRow, 6].Value = NullIfEmpty(AccountLogon.DisabledText(bDisabled));
                sheet.Cells[nRow, 7].Value = NullIfEmpty(AccountLogon.LastLogonText(tLastLogon, bNotAvailable));

                if (m_param.IsBoxUserMatrix)
                {
                    // Without a licence, once IDX_RowCount reaches 9 the shared flag is cleared.
                    // This row still runs through the membership block below, and later calls skip
                    // it.
                    if (!m_param.LicencePassed && m_param.xsInfo.IDX_RowCount >= 9)
                    {
                        m_param.IsBoxUserMatrix = false;
                    }

                    ArrayList members = null, memberOfs = null;
                    List<string> memberKeys = null, memberOfKeys = null;

                    try
                    {
                        // The sheet lock is dropped during directory queries and key lookups so
                        // other writers can use the sheet. The finally block takes the lock back
                        // even on failure, which keeps the outer finally's release balanced.
                        ReleaseLock_wbv();
                        members = m_param.m_cad_NTAccountProperty.GetMembers();
                        memberKeys = m_columnKeys.GetAll(members);
                        memberOfs = m_param.m_cad_NTAccountProperty.GetMemberOfs();
                        memberOfKeys = m_columnKeys.GetAll(memberOfs);
                    }
                    catch (Exception ex)
                    {
                        FADLog.Error("", ex);
                    }
                    finally
                    {
                        GetLock_wbv();
                    }

                    // GetAll keeps list order, so memberKeys[i] belongs to members[i]. If a call
                    // failed partway, a key list may be null and that block is skipped.
                    if (members != null && memberKeys != null)
                    {
                        for (int i = 0; i < members.Count; i++)
                        {
                            AddColumn(nRow, (string)members[i], memberKeys[i], CELL_MARK_MEMBER);
                        }
                    }
                    if (memberOfs != null && memberOfKeys != null)
                    {
                        for (int i = 0; i < memberOfs.Count; i++)
                        {
                            AddColumn(nRow, (string)memberOfs[i], memberOfKeys[i], CELL_MARK_MEMBEROF);
                        }
                    }
                }
            }
            finally
            {
                ReleaseLock_wbv();
            }
        }

        private static string NullIfEmpty(string str)
        {
            return string.IsNullOrEmpty(str) ? null : str;
        }

        /// <summary>
        /// Runs with the sheet lock held. A known key reuses its column (8 + nColumn). A new key
        /// takes index htUserSids.Count, writes its name in header row 7, and asks the host to
        /// resolve the column by CN or NT account. For example, with 3 keys already stored, a new
        /// key gets column 11.
        /// </summary>
        private void AddColumn(int nRow, string strNTAccount_OR_strLDAP_DN_Full, string strKey, string strCellMark)
        {
            int nCol = 0;
            object oSid = m_param.htUserSids[strKey];
            bool bMax = false;
            if (oSid == null)
            {
                if (m_param.htUserSids.Count >= MAX_COL_ACCOUNT)
                {
                    bMax = true;
                    nCol = MAX_COL_ACCOUNT + 8;
                }
                else
                {
                    UserSid userSid = new UserSid();
                    userSid.nColumn = m_param.htUserSids.Count;
                    m_param.htUserSids.Add(strKey, userSid);
                    nCol = 8 + userSid.nColumn;
                    m_param.xsInfo.listWorkSheet.Cells[7, nCol].Value = strNTAccount_OR_strLDAP_DN_Full;

                    if (AccountName.IsDistinguishedName(strNTAccount_OR_strLDAP_DN_Full))
                    {
                        string strLDAP_DN_Full = strNTAccount_OR_strLDAP_DN_Full;
                        m_host.LookupColumnByCN(strLDAP_DN_Full, nCol);
                    }
                    else
                    {
                        string strNTAccount = strNTAccount_OR_strLDAP_DN_Full;
                        m_host.LookupColumnByNTAccount(strNTAccount, nCol, m_strServerName_FileRoot);
                    }
                }
            }
            else
            {
                nCol = 8 + ((UserSid)oSid).nColumn;
            }
            m_param.xsInfo.listWorkSheet.Cells[nRow, nCol].Value = bMax ? CELL_MARK_MAX : strCellMark;
        }

        public void Sort(bool IsRowSort)
        {
            // The last used column is derived from the allocated account columns, with at most
            // MAX_COL_ACCOUNT of them after column 8.
            int nLastColumn = SpreadGearFunc.GetColumnEnd(m_param.htUserSids, 8, MAX_COL_ACCOUNT);
            // Row sorting is optional and covers the data rows from the header height, columns 0
            // to the last. The column sort of the account columns always runs, and Format then
            // re-applies styling.
            if (IsRowSort)
            {
                SpreadGearFunc.SortNtAccount(m_param.xsInfo, XSortOrientation.Rows, m_param.xsInfo.ntemplateHeaderRangeRowCount, 0, nLastColumn);
            }
            SpreadGearFunc.SortNtAccount(m_param.xsInfo, XSortOrientation.Columns, 5, 8, nLastColumn);
            Format();
        }

        public void Format()
        {
            XSheet sheet = m_param.xsInfo.listWorkSheet;
            if (sheet == null) return;
            Format(sheet, m_param.xsInfo.ntemplateHeaderRangeRowCount, m_param.xsInfo.IDX_RowCount);
        }

        /// <summary>
        /// Returns at once when there is no header. Otherwise the last row is the larger of the
        /// counted rows and the sheet's last used row. For example, nFirstRow 8 and nRows 5 give
        /// 12, unless more rows are in use. A negative nRows counts as 0.
        /// </summary>
        internal static void Format(XSheet sheet, int nFirstRow, int nRows)
        {
            if (nFirstRow <= 0) return;

            sheet.DefaultRowHeight = DEFAULT_ROW_HEIGHT;
            for (int i = 0; i < nFirstRow; i++)
            {
                XRow row = sheet.GetRow(i);
                if (row != null && row.Height > 0 && row.Height < HEADER_ROW_HEIGHT)
                {
                    row.Height = HEADER_ROW_HEIGHT;
                }
            }

            int nLastRow = Math.Max(nFirstRow + Math.Max(nRows, 0) - 1, sheet.LastUsedRow);
            // The row rule and the autofilter cover columns 0 to 7. The filter's header row is
            // nFirstRow-1.
            ListSheetStyle.RowRule(sheet, nFirstRow, nLastRow, 0, COL_LASTLOGON);
            ListSheetStyle.AutoFilter(sheet, nFirstRow - 1, nLastRow, 0, COL_LASTLOGON);

            XStyleChange centerStyleChange = new XStyleChange()
            {
                HorizontalAlignment = XStyleChange.AlignmentName(XHAlign.Center),
            };
            XStyles styles = sheet.Workbook.Styles;
            for (int r = nFirstRow; r <= nLastRow; r++)
            {
                XRow row = sheet.GetRow(r);
                if (row == null) continue;
                for (int i = 0; i < row.Count; i++)
                {
                    int nCol = row.ColumnAt(i);
                    // Only the Disabled column and the account-mark columns are centred, and only
                    // cells that hold a value. The centred style is built from each cell's current
                    // style plus a change that sets only horizontal alignment.
                    if (nCol != COL_DISABLED && nCol < COL_ACCOUNT) continue;
                    if (row.ValueAt(i) == null) continue;
                    sheet.SetStyle(r, nCol, styles.Derive(sheet.GetStyle(r, nCol), centerStyleChange));
                }
            }
        }
    }

    /// <summary>
    /// Caches the column key for each name or DN. The lookup function is supplied by the owner.
    /// </summary>
    internal sealed class UserMatrixColumnKeys
    {
        private const string SID_KEY_PREFIX = "SID:";
        private const string DOMAIN_SID_PREFIX = "S-1-5-21-";
        private readonly Func<string, SecurityIdentifier> m_lookupSid;
        private readonly Dictionary<string, string> m_keys = new Dictionary<string, string>();

        public UserMatrixColumnKeys(Func<string, SecurityIdentifier> lookupSid)
        {
            m_lookupSid = lookupSid;
        }

        /// <summary>
        /// Only SIDs starting with S-1-5-21- (domain accounts) become "SID:" keys. A null SID or
        /// any other SID, such as S-1-5-32-544, keeps the raw name as the key.
        /// </summary>
        public static string MakeKey(string strNTAccount_OR_strLDAP_DN_Full, SecurityIdentifier sid)
        {
            if (sid != null && sid.Value.StartsWith(DOMAIN_SID_PREFIX, StringComparison.Ordinal))
            {
                return SID_KEY_PREFIX + sid.Value;
            }
            return strNTAccount_OR_strLDAP_DN_Full;
        }

        /// <summary>
        /// The lock covers only dictionary access, not the lookup. Two threads may therefore
        /// resolve the same name at once, and the later one overwrites the entry.
        /// </summary>
        public string Get(string strNTAccount_OR_strLDAP_DN_Full)
        {
            lock (m_keys)
            {
                string key;
                if (m_keys.TryGetValue(strNTAccount_OR_strLDAP_DN_Full, out key)) return key;
            }

            SecurityIdentifier sid = null;
            try
            {
                sid = m_lookupSid(strNTAccount_OR_strLDAP_DN_Full);
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and falls back to the name key. That fallback is
                // cached, so the name is not looked up again.
                FADLog.Error("UserMatrixColumnKeys; " + strNTAccount_OR_strLDAP_DN_Full, ex);
            }
            string columnKey = MakeKey(strNTAccount_OR_strLDAP_DN_Full, sid);
            lock (m_keys)
            {
                m_keys[strNTAccount_OR_strLDAP_DN_Full] = columnKey;
            }
            return columnKey;
        }

        public List<string> GetAll(ArrayList list)
        {
            // Null input gives null output. A non-string element makes the foreach cast throw
            // InvalidCastException.
            if (list == null) return null;
            List<string> keys = new List<string>(list.Count);
            foreach (string value in list)
            {
                keys.Add(Get(value));
            }
            return keys;
        }
    }
}
