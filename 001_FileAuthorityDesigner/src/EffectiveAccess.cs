using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    // For one account and OUTPUT result, create a report of the entries that
    // the account can access. The report has two sheets. The first one lists
    // each entry with the authority that matched the account or one of its
    // groups. The second one lists all identities that were checked.
    internal class EffectiveAccess
    {
        // Rows of the report sheet are zero-based. Row 2 is the explanation
        // line above the header.
        private const int ROW_Title   = 0;
        private const int ROW_Output  = 1;
        private const int ROW_Note    = 2;
        private const int ROW_Warning = 3;
        private const int ROW_Header  = 4;

        // Columns of the report sheet are zero-based.
        private const int COLUMN_No          = 0;
        private const int COLUMN_FullPath    = 1;
        private const int COLUMN_Type        = 2;
        private const int COLUMN_Via         = 3;
        private const int COLUMN_Kind        = 4;
        private const int COLUMN_DisplayName = 5;
        private const int COLUMN_Permission  = 6;
        private const int COLUMN_Grant       = 7;
        private const int COLUMN_Deny        = 8;
        private const int COLUMN_Count       = 9;

        // Columns of the Identities sheet are zero-based.
        private const int IDENTITY_COLUMN_Name = 0;
        private const int IDENTITY_COLUMN_Kind = 1;
        private const int IDENTITY_COLUMN_Sid  = 2;

        // A group whose SID starts with this prefix is a BUILTIN group.
        // Such a group may also be matched by its short name.
        private const string BUILTIN_SID_PREFIX = "S-1-5-32-";

        public enum Kind { User, Group, Everyone };

        // Everyone, Authenticated Users and BUILTIN Users are always added
        // to the checked identities.
        private static readonly string[] s_everyoneSids = {
            "S-1-1-0",
            "S-1-5-11",
            "S-1-5-32-545"
        };

        public class Identity
        {
            public string Name;
            public string Sid;
            public Kind Kind;
        }

        public class Result
        {
            public int Rows = 0;
            public int Identities = 0;
            public bool IsTruncated = false;
            public bool IsCancelled = false;
            public string Warning = "";
        }

        // What is happening and how far it has come.
        internal enum Stage
        {
            Accounts,
            Reading,
            Matching,
            Writing,
            Done
        }

        internal sealed class Progress
        {
            public Stage     Stage;
            public long      Done;
            public long      Total;
            public TimeSpan Elapsed;
        }

        /// <summary>
        /// This overload reports no progress and cannot be cancelled.
        /// </summary>
        public static Result Create( string strAccount, string strOutput,
                                     string strReport, bool IsInherited )
        {
            return Create( strAccount, strOutput, strReport, IsInherited,
                           null, System.Threading.CancellationToken.None );
        }

        // Builds the access report.
        //
        // progress is told at each stage and at most once per 100ms while
        // matching. With progress == null no reporting happens at all.
        //
        // A cancelled run returns IsCancelled == true and saves nothing.
        internal static Result Create( string strAccount, string strOutput,
                                       string strReport, bool IsInherited,
                                       IProgress<Progress> progress,
                                       System.Threading.CancellationToken token )
        {
            Stopwatch watch = Stopwatch.StartNew();
            Result    result = new Result();

            // Total -1 tells the receiver that the size is not known yet.
            Report( progress, Stage.Accounts, 0, -1, watch );
            List<Identity> identities = GetIdentities( strAccount, result );
            result.Identities = identities.Count;
            // Cancellation is seen only between stages. GetIdentities and Load run to completion
            // once started.
            if ( token.IsCancellationRequested ) {
                result.IsCancelled = true;
                return result;
            }

            Report( progress, Stage.Reading, 0, -1, watch );
            AuthorityOutput output = AuthorityOutput.Load( strOutput );
            if ( token.IsCancellationRequested ) {
                result.IsCancelled = true;
                return result;
            }

            List<object[]> rows = BuildRows( output, identities, IsInherited,
                                             progress, token, watch );
            // null only when cancelled. An empty list is a finished check that
            // matched nothing, and is still saved.
            if ( rows == null ) {
                result.IsCancelled = true;
                return result;
            }

            Report( progress, Stage.Writing, output.Entries.Count,
                    output.Entries.Count, watch );
            // Nothing after this point checks the token, so once the rows are built the report is
            // always written and saved.
            Write( strAccount, output, identities, IsInherited,
                   result, strReport, rows );
            Report( progress, Stage.Done, output.Entries.Count,
                    output.Entries.Count, watch );

            return result;
        }

        // The same access report as Create's, but returned as a JSON string
        // instead of being written to an Excel file.
        internal static string CreateJson( string strAccount, string strOutput,
                                           bool IsInherited, string strVersion,
                                           Result result )
        {
            List<Identity> identities = GetIdentities( strAccount, result );
            result.Identities = identities.Count;

            // This path reports no progress and cannot be cancelled.
            AuthorityOutput output = AuthorityOutput.Load( strOutput );
            return ToJson( strAccount, output, identities, IsInherited,
                           result, strVersion );
        }

        // Writes the source, the checked identities and the matching entries
        // of one AuthorityOutput as JSON.
        internal static string ToJson( string strAccount,
                                       AuthorityOutput output,
                                       List<Identity> identities,
                                       bool IsInherited,
                                       Result result,
                                       string strVersion )
        {
            // The same matching as the Excel report.
            Dictionary<string,Identity> byName;
            Dictionary<string,Identity> builtinByShortName;
            BuildIndexes( identities, out byName, out builtinByShortName );

            JsonText json = new JsonText();
            json.BeginObject()
                .Property( "schema", "fad/1" )
                .Property( "command", "access" )
                .Property( "fad", strVersion ?? "" )
                .Property( "account", strAccount )
                .Property( "includeInherited", IsInherited );

            // "file" is the path Load was given; root and outputDate are read
            // from its header.
            json.Name( "source" ).BeginObject()
                .Property( "file", output.FilePath ?? "" )
                .Property( "root", output.Root ?? "" )
                .Property( "outputDate", output.OutputDate ?? "" )
              .EndObject();

            // The examined identities.
            json.Name( "identities" ).BeginArray();
            foreach ( Identity identity in identities ) {
                json.BeginObject()
                    .Property( "name", identity.Name ?? "" )
                    .Property( "sid", identity.Sid ?? "" )
                    .Property( "kind", KindName( identity.Kind ) )
                  .EndObject();
            }
            json.EndArray();

            int written = 0;
            json.Name( "items" ).BeginArray();
            foreach ( AuthorityOutput.Entry item in output.Entries ) {
                foreach ( KeyValuePair<string,string> pair in item.Authorities ) {
                    Identity identity = Match( pair.Key, byName, builtinByShortName );
                    if ( identity == null ) continue;

                    AuthorityText.Grant grant = AuthorityText.GetGrant( pair.Value );
                    // An authority is kept when inherited entries are wanted, or when its grant is
                    // not Inherited. With IsInherited false, purely inherited authorities are
                    // dropped. BuildRows uses the same test.
                    if ( !(IsInherited || grant != AuthorityText.Grant.Inherited) )
                        continue;

                    string displayName;
                    // A key missing from DisplayNames leaves displayName null, which is written as
                    // "".
                    output.DisplayNames.TryGetValue( pair.Key, out displayName );

                    json.BeginObject()
                        .Property( "path", item.FullPath ?? "" )
                        .Property( "isDirectory", item.IsDirectory )
                        .Property( "via", pair.Key )
                        .Property( "kind", KindName( identity.Kind ) )
                        .Property( "displayName", displayName ?? "" )
                        .Property( "permission", pair.Value ?? "" )
                        .Property( "grant", grant.ToString().ToLowerInvariant() )
                        .Property( "deny", AuthorityText.HasDeny( pair.Value ) )
                      .EndObject();
                    written++;
                }
            }
            json.EndArray();

            // The JSON output has no row limit, so every match is counted and truncated is always
            // false. This replaces any earlier value in result.
            result.Rows = written;
            result.IsTruncated = false;

            List<string> warnings = new List<string>();
            // Only the account resolution warning goes here. Unlike the sheet, an empty items
            // array adds no warning.
            if ( result.Warning != "" ) warnings.Add( result.Warning );

            json.Property( "count", (long)written )
                .Property( "truncated", false )
                .StringArray( "warnings", warnings )
              .EndObject();
            return json.ToString();
        }

        private static string KindName( Kind kind )
        {
            switch ( kind ) {
                case Kind.User:  return "user";
                case Kind.Group: return "group";
                // This covers Kind.Everyone and any other value.
                default:         return "everyone";
            }
        }

        private static void Report( IProgress<Progress> progress, Stage stage,
                                    long done, long total, Stopwatch watch )
        {
            if ( progress != null )
                progress.Report( new Progress()
                {
                    Stage = stage, Done = done, Total = total, Elapsed = watch.Elapsed,
                } );
        }

        // Returns the tested account and its group SIDs from the account's
        // tokenGroups. When the groups cannot be read, result.Warning is set.
        //
        // Everyone, Authenticated Users and BUILTIN Users are always part of
        // the tested set.
        public static List<Identity> GetIdentities( string strAccount, Result result )
        {
            SecurityIdentifier sid;
            try {
                sid = (SecurityIdentifier) new NTAccount( strAccount )
                                               .Translate( typeof( SecurityIdentifier ) );
            }
            catch ( Exception e ) {
                throw( new Exception( Lib.Messages.Message( 10180 ) + strAccount, e ) );
            }

            List<Identity>              identities = new List<Identity>();
            HashSet<string>        sids = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

            // The account is always the first identity in the list.
            Add( identities, sids, sid, Kind.User );
            try {
                using ( DirectoryEntry entry = new DirectoryEntry( "LDAP://<SID=" + sid.Value + ">" ) ) {
                    entry.RefreshCache( new string[] { "tokenGroups" } );
                    // tokenGroups is a computed attribute, so it has to be fetched by the
                    // RefreshCache call above before it can be enumerated. Each value is one
                    // binary SID, parsed from offset 0.
                    foreach ( byte[] sidBytes in entry.Properties["tokenGroups"] ) {
                        Add( identities, sids,
                             new SecurityIdentifier( sidBytes, 0 ),
                             Kind.Group );
                    }
                }
            }
            catch ( Exception e ) {
                FADLog.Error( "EffectiveAccess.GetIdentities; " + strAccount, e );
                result.Warning = Lib.Messages.Message( 10179 ) + strAccount;
            }
            foreach ( string strSid in s_everyoneSids ) {
                Add( identities, sids, new SecurityIdentifier( strSid ), Kind.Everyone );
            }

            return( identities );
        }

        private static void Add( List<Identity> identities, HashSet<string> sids,
                                 SecurityIdentifier sid, Kind kind )
        {
            // The set compares SIDs ignoring case, and the first Add of a SID wins. The user is
            // added first and the groups come before the fixed SIDs. So a SID that tokenGroups
            // already returned, such as S-1-5-11, keeps Kind.Group rather than Kind.Everyone.
            if ( !sids.Add( sid.Value ) ) return;                       // Duplicate.
            identities.Add( new Identity() {
                Name = SidNameCache.Translate( sid ).Value,
                Sid  = sid.Value,
                Kind = kind
            } );
        }

        // Finds the identity named by an Output key. The full name is tried
        // first, then the trailing \name part against the short names of the
        // BUILTIN groups.
        //
        // builtinByShortName holds only BUILTIN\ groups, so a domain account
        // whose name collides with one (MYDOMAIN\Administrators) cannot reach
        // it through the fallback.
        internal static Identity Match( string strAccount,
                                        Dictionary<string,Identity> byName,
                                        Dictionary<string,Identity> builtinByShortName )
        {
            Identity identity;
            if ( byName.TryGetValue( strAccount, out identity ) ) return identity;
            // The fallback runs only when the full name is not found.
            if ( builtinByShortName.TryGetValue( ShortName( strAccount ), out identity ) )
                return identity;
            return null;
        }

        // The name part after the last backslash, or the string itself when
        // it has none.
        internal static string ShortName( string strName )
        {
            int index = strName.LastIndexOf( '\\' );
            // "BUILTIN\Users" gives "Users", "Users" stays "Users", and a name ending in a
            // backslash gives "".
            return index < 0 ? strName : strName.Substring( index + 1 );
        }

        // Builds the two dictionaries the per-entry match needs. byName keys are
        // the full account names; builtinByShortName keys are the short names,
        // restricted to BUILTIN\ groups.
        internal static void BuildIndexes( List<Identity> identities,
                                           out Dictionary<string,Identity> byName,
                                           out Dictionary<string,Identity> builtinByShortName )
        {
            byName = new Dictionary<string,Identity>( StringComparer.OrdinalIgnoreCase );
            builtinByShortName = new Dictionary<string,Identity>( StringComparer.OrdinalIgnoreCase );
            foreach ( Identity identity in identities ) {
                // Later identities with the same name overwrite earlier ones in both indexes.
                // Names compare ignoring case.
                byName[identity.Name] = identity;
                // Only SIDs under S-1-5-32- get a short-name key. For example, S-1-5-32-545 is
                // keyed by the part of its name after the last backslash.
                if ( identity.Sid.StartsWith( BUILTIN_SID_PREFIX ) ) {
                    builtinByShortName[ShortName( identity.Name )] = identity;
                }
            }
        }

        private static string KindText( Kind kind )
        {
            switch ( kind ) {
                case Kind.User:  return( Lib.Messages.Message( 10181 ) );
                case Kind.Group: return( Lib.Messages.Message( 10182 ) );
                default:         return( Lib.Messages.Message( 10183 ) );
            }
        }

        // Writes the report rows and the checked identities to a new workbook
        // and saves it as strReport.
        private static void Write( string strAccount, AuthorityOutput output,
                                   List<Identity> identities, bool IsInherited,
                                   Result result, string strReport,
                                   List<object[]> rows )
        {
            XWorkbook workbook = XWorkbook.New();
            // The access report is the workbook's first sheet, and the
            // Identities sheet follows it.
            XSheet wsAccessList = workbook.Worksheets[0];
            wsAccessList.Name = Msg( 10171 );
            XSheet wsIdentities = workbook.Worksheets.Add();
            wsIdentities.Name = Msg( 10172 );

            WriteAccessSheet( wsAccessList, strAccount, output,
                              IsInherited, rows, result );
            WriteIdentitySheet( wsIdentities, identities );

            // The access report is the active sheet when the file is opened.
            wsAccessList.Select();

            // Create the target folder when it does not exist.
            string strDirectory = Path.GetDirectoryName( Path.GetFullPath( strReport ) );
            if ( !Directory.Exists( strDirectory ) ) Directory.CreateDirectory( strDirectory );

            workbook.SaveAs( strReport );
        }

        // Builds the access report rows in memory. Progress is reported at
        // most every 100 ms. An entry with no matching authority adds nothing.
        //
        // Returns null when cancelled. It checks between entries only.
        internal static List<object[]> BuildRows( AuthorityOutput output,
                                                  List<Identity> identities,
                                                  bool IsInherited,
                                                  IProgress<Progress> progress,
                                                  System.Threading.CancellationToken token,
                                                  Stopwatch watch )
        {
            // Matched with the shared Match, so this and the JSON output use
            // the same lookup.
            Dictionary<string,Identity> byName;
            Dictionary<string,Identity> builtinByShortName;
            BuildIndexes( identities, out byName, out builtinByShortName );

            List<object[]>              rows = new List<object[]>();

            long done          = 0;
            long total         = output.Entries.Count;
            // TimeSpan.MinValue marks "never reported", so the first entry always reports with
            // Done 0. The sentinel is tested before the subtraction on the next line, because
            // Elapsed minus MinValue would overflow.
            TimeSpan lastReport = TimeSpan.MinValue;
            foreach ( AuthorityOutput.Entry item in output.Entries ) {
                // This is checked before each entry only. Rows built so far are dropped and null
                // is returned.
                if ( token.IsCancellationRequested ) return null;
                // Without a stopwatch no Matching progress is reported, even when progress is
                // given.
                if ( progress != null && watch != null ) {
                    if ( lastReport == TimeSpan.MinValue
                         || watch.Elapsed - lastReport >= TimeSpan.FromMilliseconds( 100 ) ) {
                        lastReport = watch.Elapsed;
                        // done is reported before it counts this entry, so Done is the number of
                        // entries already matched. The last Matching report can stay below Total.
                        // The Writing report follows with Done equal to Total.
                        Report( progress, Stage.Matching, done, total, watch );
                    }
                }
                done++;

                foreach ( KeyValuePair<string,string> pair in item.Authorities ) {
                    Identity identity = Match( pair.Key, byName, builtinByShortName );
                    if ( identity == null ) continue;

                    AuthorityText.Grant grant = AuthorityText.GetGrant( pair.Value );
                    if ( !(IsInherited || grant != AuthorityText.Grant.Inherited) ) continue;

                    string displayName;
                    output.DisplayNames.TryGetValue( pair.Key, out displayName );

                    // The array has COLUMN_Count items in COLUMN_ order. WriteAccessSheet copies
                    // them by those indexes, and the 0 in the No slot is replaced there.
                    rows.Add( new object[] {
                        0,                                              // No (set at write)
                        item.FullPath,                                  // FullPath
                        Msg( item.IsDirectory ? 10104 : 10105 ),        // Type
                        pair.Key,                                       // Via
                        KindText( identity.Kind ),                      // Kind
                        displayName ?? "",                              // DisplayName
                        pair.Value,                                     // Permission
                        AuthorityText.GrantText( grant ),               // Grant
                        AuthorityText.HasDeny( pair.Value ) ? "○" : ""  // Deny
                    } );
                }
            }
            return rows;
        }

        private static void SetHeaderStyle( XRange header )
        {
            header.Font.Bold = true;
            header.Font.Color = Color.White;
            header.Interior.Color = AuthorityOutput.HeaderBack;
        }

        private static void WriteAccessSheet( XSheet ws, string strAccount,
                                              AuthorityOutput output,
                                              bool IsInherited,
                                              List<object[]> rows, Result result )
        {
            ws.Cells[ROW_Title,0].Value = Msg( 10173 ) + strAccount + Msg( 10174 );
            ws.Cells[ROW_Title,0].Font.Bold = true;
            // File + Root + Date.
            ws.Cells[ROW_Output,0].Value = Msg( 10176 ) + output.FilePath
                + Msg( 10197 ) + output.Root + Msg( 10198 ) + output.OutputDate;
            // The note line depends on whether inherited entries are included.
            ws.Cells[ROW_Note,0].Value = Msg(
                IsInherited ? 10187 : 10186 ) + " " + Msg( 10178 );

            // aHeader must hold COLUMN_Count names in COLUMN_ order.
            string[] aHeader = { "No",
                                 Msg( 10098 ),              // FullPath
                                 Msg( 10099 ),              // Type
                                 Msg( 10177 ),              // Via
                                 Msg( 10141 ),              // Kind
                                 Msg( 10097 ),              // DisplayName
                                 Msg( 10100 ),              // Permission
                                 Msg( 10101 ),              // Grant
                                 Msg( 10102 ) };            // Deny
            for ( int j = 0; j < COLUMN_Count; ++j ) {
                XRange header = ws.Cells[ROW_Header,j];
                header.Value = aHeader[j];
                SetHeaderStyle( header );
                header.HorizontalAlignment = XHAlign.Center;
            }

            // Excel holds 1048576 rows; the report stops well below that.
            int LIMIT_ROW = 1000000;

            // Data starts on the row below the header, so at most LIMIT_ROW - ROW_Header - 1 rows
            // fit. That is 1000000 - 4 - 1 = 999995, with the last one on zero-based row 999999,
            // the millionth sheet row.
            int written = Math.Min( rows.Count, LIMIT_ROW - ROW_Header - 1 );
            result.IsTruncated = rows.Count > written;
            result.Rows = written;
            // Rows go to the sheet in blocks of 5000, each written as one 2-D array. Block rows
            // base0..end-1 land on sheet rows ROW_Header+1+base0 through ROW_Header+end. The first
            // block, 0..4999, fills rows 5 to 5004.
            for ( int base0 = 0; base0 < written; base0 += 5000 ) {
                int end = Math.Min( written, base0 + 5000 );
                object[,] block = new object[end - base0, COLUMN_Count];
                for ( int i = base0; i < end; ++i ) {
                    // The number is written into the caller's row array as well as the block. It
                    // is 1-based and covers only the rows that fit, so a truncated report ends at
                    // 999995.
                    rows[i][COLUMN_No] = i + 1;
                    for ( int j = 0; j < COLUMN_Count; ++j ) {
                        block[i - base0,j] = rows[i][j];
                    }
                }
                XRange xlRange = ws.Cells[ROW_Header + 1 + base0,0,
                                          ROW_Header + end,COLUMN_Count - 1];
                // The whole block, the No column included, is given the text format before its
                // values are set.
                xlRange.NumberFormat = "@";
                xlRange.Value = block;
            }
            // The notice quotes LIMIT_ROW, not the number of rows written.
            string strTruncated = result.IsTruncated
                ? Msg( 10093 ) + LIMIT_ROW.ToString()
                : "";

            // One Warning line carries the resolution failure, the truncation
            // notice, and the case where no row matched.
            List<string> warnings = new List<string>();
            if ( result.Warning != "" ) warnings.Add( result.Warning );
            if ( result.IsTruncated )   warnings.Add( strTruncated );
            // written is 0 only when no entry matched, since the limit is far above 0.
            if ( written == 0 ) {
                warnings.Add( Msg( 10195 ) );
            }
            if ( warnings.Count > 0 ) {
                // Warnings are joined with single spaces in this order: resolution, truncation, no
                // match.
                ws.Cells[ROW_Warning,0].Value = string.Join( " ", warnings.ToArray() );
                ws.Cells[ROW_Warning,0].Font.Color = Color.Red;
            }
            // AutoFilter covers header through end, even when empty.
            ws.Cells[ROW_Header,0,ROW_Header + Math.Max( written, 1 ),COLUMN_Count - 1]
              .AutoFilter();

            // There is one width per column, COLUMN_Count entries in all. They are set through the
            // title row cells.
            int[] aWidth = { 7, 60, 10, 28, 18, 18, 16, 16, 7 };
            for ( int j = 0; j < COLUMN_Count; ++j ) {
                ws.Cells[ROW_Title,j].ColumnWidth = aWidth[j];
            }
            // Freeze the title, output, note, warning and header rows.
            ws.WindowInfo.SplitRows = ROW_Header + 1;
            ws.WindowInfo.FreezePanes = true;
        }

        private static void WriteIdentitySheet( XSheet wsIdentities,
                                                List<Identity> identities )
        {
            string[] aIdentityHeader = new string[] { Msg( 10096 ),        // Name
                                                      Msg( 10141 ),        // Kind
                                                      "SID" };
            for ( int j = 0; j < aIdentityHeader.Length; ++j ) {
                // IDENTITY_COLUMN_Name is 0, so it also serves as the header row index. Identities
                // start on row 1.
                XRange header = wsIdentities.Cells[IDENTITY_COLUMN_Name,j];
                header.Value = aIdentityHeader[j];
                SetHeaderStyle( header );
            }
            for ( int i = 0; i < identities.Count; ++i ) {
                wsIdentities.Cells[i+1,IDENTITY_COLUMN_Name].Value = identities[i].Name;
                wsIdentities.Cells[i+1,IDENTITY_COLUMN_Kind].Value = KindText( identities[i].Kind );
                wsIdentities.Cells[i+1,IDENTITY_COLUMN_Sid].Value  = identities[i].Sid;
            }
            wsIdentities.Cells[IDENTITY_COLUMN_Name,IDENTITY_COLUMN_Name].ColumnWidth = 40;
            wsIdentities.Cells[IDENTITY_COLUMN_Name,IDENTITY_COLUMN_Kind].ColumnWidth = 22;
            wsIdentities.Cells[IDENTITY_COLUMN_Name,IDENTITY_COLUMN_Sid].ColumnWidth  = 50;
        }

        private static string Msg( int nMessageID )
        {
            return( Messages.Message( nMessageID ) );
        }
    }
}
