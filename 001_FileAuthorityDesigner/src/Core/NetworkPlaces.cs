/*
 * Manages the list of network places, which are UNC server or share paths. It loads the list from
 * the saved file or from configuration, checks an entered path, lists a server's disk shares and
 * the domain's servers, and saves the list back. Existence tests are passed in as delegates, so
 * Check does no network access of its own. Failures in loading, in the domain lookups and in the
 * backup copy are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Net.NetworkInformation;
using FileAuthorityDesigner.Lib;

using static FileAuthorityDesigner.Lib.Messages;

namespace FileAuthorityDesigner.Core
{
    internal static class NetworkPlaces
    {
        const string YENYEN = @"\\";  // UNCは\\から

        /// <summary>
        /// 保存ファイルの一覧を優先し、無ければ configUnc を使う。
        /// </summary>
        public static List<string> Load(List<string> configUnc)
        {
            string[] arValue = null;
            try
            {
                // Any failure while reading the saved file is logged and treated the same as
                // having no saved file.
                arValue = NetworkPlacesFile.Load();
            }
            catch (Exception ex)
            {
                FADLog.Error(nameof(NetworkPlaces) + "." + nameof(Load), ex);
            }

            // A copy is returned, so the caller may change the list without touching configUnc. A
            // null configUnc gives an empty list.
            if (arValue == null)
                return configUnc == null ? new List<string>() : new List<string>(configUnc);

            return new List<string>(arValue);
        }

        public static bool IsServer(string strPlace)
        {
            // A server place has no backslash after the leading two: "\\srv" is a server,
            // "\\srv\share" is not. The string must be at least two characters long, which Check
            // ensures with its length test before calling this.
            return strPlace.IndexOf('\\', YENYEN.Length) < 0;
        }

        /// <summary>
        /// 指定した場所の存否とUNC書式を検査する（null＝正しい / 失敗時はメッセージ）。
        /// サーバかどうかを IsServerPlace に返す。
        /// </summary>
        public static string Check(string strText, Func<string, bool> serverExists,
                                   Func<string, bool> folderExists, out bool IsServerPlace)
        {
            IsServerPlace = false;

            // The tests run in order and the first failure's message is returned, with
            // IsServerPlace still false.
            if (!strText.StartsWith(YENYEN, StringComparison.Ordinal))
                return Message(1038);

            // The message is prefixed with 3, the shortest length that passes this test.
            if (strText.Length <= YENYEN.Length)
                return (YENYEN.Length + 1) + Message(1039);

            if (strText.StartsWith(@"\\\", StringComparison.Ordinal))
                return Message(1040);

            // Rejecting a trailing backslash here keeps IsServer below from judging paths such as
            // "\\srv\".
            if (strText.EndsWith(@"\", StringComparison.Ordinal))
                return Message(1041);

            if (IsServer(strText))  // サーバ名のみなら
            {
                // serverExists receives the server name without its leading backslashes.
                if (!serverExists(strText.Substring(YENYEN.Length)))
                    return Message(1042);

                IsServerPlace = true;
            }
            else
            {
                if (!folderExists(strText))
                    return Message(1043);
            }

            return null;
        }

        /// <summary>サーバが持つディスク共有フォルダ名の一覧。列挙に失敗したら空。</summary>
        public static List<string> DiskShares(string strServer)
        {
            var names = new List<string>();
            // A null result from the share enumeration gives an empty list, and only disk shares
            // are kept.
            NetShares.ShareInfo[] infos = NetShares.Enum(strServer);
            if (infos != null)
            {
                foreach (NetShares.ShareInfo info in infos)
                {
                    if (!info.IsDisk)
                        continue;
                    names.Add(info.Name);
                }
            }
            return names;
        }

        /// <summary>ドメインに参加しているサーバ一覧（名前順）。</summary>
        public static List<string> DomainServers()
        {
            var result = new List<string>();
            try
            {
                using (var searcher = new DirectorySearcher())
                {
                    // Matches computer accounts whose operating system name contains Server.
                    searcher.Filter = "(&(objectCategory=computer)"
                                      + "(operatingSystem=*Server*)"
                                      + "(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";  // 無効化済みを除く
                    searcher.PropertiesToLoad.Add("name");
                    // A nonzero PageSize makes the search paged, so results beyond the directory's
                    // size limit are still returned.
                    searcher.PageSize = 1000;
                    using (SearchResultCollection found = searcher.FindAll())
                    {
                        foreach (SearchResult item in found)
                        {
                            if (item.Properties["name"].Count > 0)
                                result.Add(item.Properties["name"][0].ToString().ToUpper());
                        }
                    }
                }
                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Errors are logged, and whatever was gathered before the error is returned.
                FADLog.Error("ListTreeTop_DomainServers", ex);
            }
            return result;
        }

        public static string DomainServersText()
        {
            var strDomainName = "";
            try
            {
                strDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
            }

            // The domain name is appended in parentheses only when it could be read and is not
            // empty.
            return Message(10279) /*ドメインのサーバ一覧*/
                   + (strDomainName != "" ? " (" + strDomainName + ")" : "");
        }

        /// <summary>保存対象の一覧（空なら保存ファイルを消す）。</summary>
        public static void SaveSettingsFile(IList<string> places)
        {
            string strPath = NetworkPlacesFile.FullPath;
            // Only a settings file that already exists is rewritten; when the file is absent,
            // nothing is saved.
            if (!File.Exists(strPath))
                return;

            try
            {
                // The current file is first copied to a file with _Old appended to its name; a
                // failed copy is logged and saving goes on.
                File.Copy(strPath, strPath + "_Old", true);
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
            }

            // An empty list deletes the file instead of saving an empty one.
            if (places.Count == 0)
                File.Delete(strPath);
            else
                NetworkPlacesFile.Save(places);
        }
    }
}
