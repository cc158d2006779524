/*
 * Resolves SIDs to names, and names to SIDs, on the machine that hosts a path, and caches SID
 * results for each server. SidServerOf and ServerOf find that machine. Resolve gathers uncached
 * SIDs, looks them up on a pool thread through the replaceable Lookup delegate and waits up to a
 * timeout, while TryGetCached, NameOf and NameOrResolve read the cache. Both collections are
 * guarded by locking s_cache, and failures are stored as null so they are not retried until Clear.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Security.Principal;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// 所有 SID を、パス由来の対象機で LookupAccountSid により名前へ解決し、
	/// (サーバ,SID) 単位でキャッシュする。名前から SID への解決も対象機で行う。
	/// </summary>
	internal static class ServerSidNames
	{
		/// <summary>
		/// パスの対象機名(ネットワークドライブは共有先のサーバ)。自機のときと解決できないときは null
		/// </summary>
		public static string SidServerOf(string strPath, bool IsDirectory)
		{
			try
			{
				string strFullPath = LongPath.GetFullPathFix(strPath, IsDirectory);
				// The path itself is tried first. If it has no server part, the network path
				// NetShares reports for it is tried next, and any exception ends in null.
				string strServer = ServerOf(strFullPath)
					?? ServerOf(NetShares.GetSharePath(strFullPath).NetFullPath);
				// A server equal to this PC's name in any case returns null, so callers treat it
				// as local.
				if (strServer != null && string.Equals(strServer, AccountDirectory.ThisPCMachineName, StringComparison.OrdinalIgnoreCase))
					return null;
				return strServer;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// UNC パスのサーバ部。\\?\UNC\server\share の形もサーバ部だけ取り出す。
		/// 対象機が解決できないとき(ローカルパス・\\?\・\\.\)は null
		/// </summary>
		public static string ServerOf(string strPath)
		{
			if (string.IsNullOrEmpty(strPath))
				return null;
			string strRest;
			// \\srv\share\x and \\?\UNC\srv\share both give "srv". C:\x, \\?\C:\x, \\.\x and a
			// bare "\\" give null.
			if (strPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
				strRest = strPath.Substring(8);
			else if (strPath.StartsWith(@"\\?\", StringComparison.Ordinal)
				|| strPath.StartsWith(@"\\.\", StringComparison.Ordinal))
				return null;
			else if (strPath.StartsWith(@"\\", StringComparison.Ordinal))
				strRest = strPath.Substring(2);
			else
				return null;
			int n = strRest.IndexOf('\\');
			string strServer = n < 0 ? strRest : strRest.Substring(0, n);
			return strServer.Length > 0 ? strServer : null;
		}

		/// <summary>SID の文字列形式(S-1-...)か</summary>
		public static bool IsSidText(string strAccount)
		{
			return strAccount != null && strAccount.StartsWith("S-1-", StringComparison.Ordinal);
		}

		// キャッシュのキーはサーバ|SID。値は名前・解決できない SID は null(負キャッシュ)
		private static readonly Dictionary<string, string> s_cache =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Names returned by a successful lookup, so that IsServerName can tell whether a name came
		/// from here.
		/// </summary>
		private static readonly HashSet<string> s_serverNames =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(3);

		/// <summary>
		/// SID→名前の解決口。既定は対象機への LookupAccountSid
		/// </summary>
		internal static Func<string, string, string> Lookup = LookupOnServer;

		private static string LookupOnServer(string strServer, string strSid)
		{
			SecurityIdentifier aSid = new SecurityIdentifier(strSid);
			byte[] sidBytes = new byte[aSid.BinaryLength];
			aSid.GetBinaryForm(sidBytes, 0);

			// 名前は ドメイン\アカウント の形
			StringBuilder sbName = new StringBuilder(256);
			StringBuilder sbDomain = new StringBuilder(256);
			// Both buffers hold 256 characters, and a failed call makes the SID count as
			// unresolved, with no second attempt.
			uint nNameLen = (uint)sbName.Capacity;
			uint nDomainLen = (uint)sbDomain.Capacity;
			NativeMethods.SID_NAME_USE eUse;
			if (!NativeMethods.LookupAccountSid(strServer, sidBytes, sbName, ref nNameLen, sbDomain, ref nDomainLen, out eUse))
				return null;
			// Deleted, unknown and invalid SID types count as unresolved even when the call
			// succeeds.
			switch (eUse)
			{
			case NativeMethods.SID_NAME_USE.SidTypeDeletedAccount:
			case NativeMethods.SID_NAME_USE.SidTypeUnknown:
			case NativeMethods.SID_NAME_USE.SidTypeInvalid:
				return null;
			}
			if (sbName.Length == 0)
				return null;
			// The result is "DOMAIN\name", or the bare name when the domain comes back empty.
			return sbDomain.Length > 0 ? sbDomain.ToString() + @"\" + sbName.ToString() : sbName.ToString();
		}

		/// <summary>キャッシュを空にする</summary>
		internal static void Clear()
		{
			lock (s_cache)
			{
				s_cache.Clear();
				s_serverNames.Clear();
			}
		}

		/// <summary>解決済みの名前。null は名前が取れていない(または接続失敗)</summary>
		public static bool TryGetCached(string strServer, string strSid, out string strName)
		{
			strName = null;
			if (string.IsNullOrEmpty(strServer) || string.IsNullOrEmpty(strSid))
				return false;
			lock (s_cache)
			{
				// A stored null still returns true, which separates "looked up and failed" from
				// "not looked up yet".
				return s_cache.TryGetValue(Key(strServer, strSid), out strName);
			}
		}

		/// <summary>
		/// 対象機への解決で得た名前か
		/// </summary>
		public static bool IsServerName(string strName)
		{
			if (string.IsNullOrEmpty(strName))
				return false;
			lock (s_cache)
			{
				return s_serverNames.Contains(strName);
			}
		}

		/// <summary>
		/// キャッシュ済みの名前。未解決は null
		/// </summary>
		public static string NameOf(string strServer, string strSid)
		{
			string strName;
			if (!TryGetCached(strServer, strSid, out strName))
				return null;
			return strName;
		}

		/// <summary>
		/// キャッシュ済みはその値を返し、未解決は解決してから返す
		/// </summary>
		public static string NameOrResolve(string strServer, string strSid)
		{
			string strName;
			// A cached failure returns null at once. After a timeout the name may still be
			// missing, and null is returned.
			if (TryGetCached(strServer, strSid, out strName))
				return strName;
			Resolve(strServer, new string[] { strSid });
			return NameOf(strServer, strSid);
		}

		/// <summary>
		/// 対象機へ問い合わせて (サーバ,SID)→名前 をキャッシュへ載せる。応答のない接続で
		/// 止まり続けないよう、既定の待ち時間までだけ待つ
		/// </summary>
		public static void Resolve(string strServer, IEnumerable<string> sids)
		{
			Resolve(strServer, sids, s_timeout);
		}

		/// <summary>待ち時間を指定して解決する</summary>
		internal static void Resolve(string strServer, IEnumerable<string> sids, TimeSpan timeout)
		{
			if (string.IsNullOrEmpty(strServer) || sids == null)
				return;
			List<string> todo = new List<string>();
			lock (s_cache)
			{
				foreach (string strSid in sids)
				{
					// Only SID-form strings not yet cached for this server are queued, and
					// duplicates in the input are queued once.
					if (IsSidText(strSid) && !s_cache.ContainsKey(Key(strServer, strSid)) && !todo.Contains(strSid))
						todo.Add(strSid);
				}
			}
			if (todo.Count == 0)
				return;
			// スレッドプールで問い合わせ、timeout までだけ待つ
			Func<string, string, string> lookup = Lookup;
			// Each SID's failure is caught so the rest of the batch still runs.
			Task aTask = Task.Run(() =>
			{
				foreach (string strSid in todo)
				{
					string strName = null;
					try
					{
						strName = lookup(strServer, strSid);
					}
					catch (Exception)
					{
						strName = null;
					}
					lock (s_cache)
					{
						// Failed or empty results are cached as null, a negative entry that stops
						// repeat lookups for that server and SID.
						s_cache[Key(strServer, strSid)] = string.IsNullOrEmpty(strName) ? null : strName;
						if (!string.IsNullOrEmpty(strName))
							s_serverNames.Add(strName);
					}
				}
			});
			try
			{
				// Wait returns after the timeout without stopping the task, which keeps filling
				// the cache in the background, so a later call may find the name.
				aTask.Wait(timeout);
			}
			catch (AggregateException)
			{
			}
		}

		/// <summary>
		/// For example, server "srv" and SID "S-1-5-18" give "srv|S-1-5-18". The dictionary ignores
		/// case.
		/// </summary>
		private static string Key(string strServer, string strSid)
		{
			return strServer + "|" + strSid;
		}

		/// <summary>
		/// Unlike SID lookups, this runs synchronously, uncached and without a timeout. Any
		/// failure, including a bad SID string, gives null.
		/// </summary>
		public static SecurityIdentifier LookupName(string strServer, string strName)
		{
			if (string.IsNullOrEmpty(strServer) || string.IsNullOrEmpty(strName))
				return null;
			try
			{
				string strSid = LookupNameCore(strServer, strName);
				return string.IsNullOrEmpty(strSid) ? null : new SecurityIdentifier(strSid);
			}
			catch (Exception)
			{
				// 解決できない名前は null
				return null;
			}
		}

		/// <summary>
		/// 名前→SID 文字列の解決口。既定は対象機への LookupAccountName(解決できなければ null)
		/// </summary>
		internal static Func<string, string, string> LookupNameCore = LookupNameOnServer;

		private static string LookupNameOnServer(string strServer, string strName)
		{
			byte[] sidBytes = new byte[SecurityIdentifier.MaxBinaryLength];
			uint nSidLen = (uint)sidBytes.Length;
			StringBuilder sbDomain = new StringBuilder(256);
			uint nDomainLen = (uint)sbDomain.Capacity;
			NativeMethods.SID_NAME_USE eUse;
			if (!NativeMethods.LookupAccountName(strServer, strName, sidBytes, ref nSidLen, sbDomain, ref nDomainLen, out eUse))
				return null;
			switch (eUse)
			{
			case NativeMethods.SID_NAME_USE.SidTypeDeletedAccount:
			case NativeMethods.SID_NAME_USE.SidTypeUnknown:
			case NativeMethods.SID_NAME_USE.SidTypeInvalid:
				return null;
			}
			return new SecurityIdentifier(sidBytes, 0).Value;
		}
	}
}
