/*
 * Totals elapsed Stopwatch ticks and call counts for each output phase in static arrays, updated
 * with Interlocked so worker threads can add at the same time. A caller takes a timestamp with
 * Start and passes it to Add with a phase when the step ends. Reset zeroes every total and
 * restarts the overall stopwatch. WalkText and PostText format the totals as single log lines.
 * AddDacl separately counts total and distinct DACLs, but only while logging is enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace FileAuthorityDesigner;

/// <summary>
/// 出力処理の段階ごとの所要時間と回数を集計する。
/// </summary>
internal static class OutputTiming
{
	public enum Phase
	{
		List,
		Wait,
		Rules,
		Ui,
		UiPath,
		Account,
		Ace,
		Lock,
		Stat,
		Owner,
		Row,
		AclRead,
		FileInfo,
		SidLookup,
		ReverseLookup,
		Sort,
		HyperLink,
		/// <summary>
		/// Count is not a phase; it sizes the arrays, so new phases go before it.
		/// </summary>
		Count
	}

	private static readonly long[] s_ticks = new long[(int)Phase.Count];
	private static readonly long[] s_counts = new long[(int)Phase.Count];
	private static readonly HashSet<string> s_dacls = new HashSet<string>();
	private static long s_nDacl = 0;
	private static Stopwatch s_stopwatch = null;

	public static void Reset()
	{
		for (int i = 0; i < s_ticks.Length; i++) {
			Interlocked.Exchange(ref s_ticks[i], 0);
			Interlocked.Exchange(ref s_counts[i], 0);
		}
		lock (s_dacls) {
			s_dacls.Clear();
			s_nDacl = 0;
		}
		s_stopwatch = Stopwatch.StartNew();
	}

	public static long Start()
	{
		return Stopwatch.GetTimestamp();
	}

	public static void Add(Phase phase, long lStart)
	{
		// Adds the ticks since lStart and raises the count by one, so each Start/Add pair counts
		// as one call.
		Interlocked.Add(ref s_ticks[(int)phase], Stopwatch.GetTimestamp() - lStart);
		Interlocked.Increment(ref s_counts[(int)phase]);
	}

	// DACL の種類数を数える(ログが有効なときだけ)
	public static void AddDacl(AccessRule accessRule)
	{
		if (! FADLog.IsEnabled) {
			return;
		}
		try {
			byte[] abDacl = accessRule.GetDaclBinaryForm();
			if (abDacl is null) {
				return;
			}
			// The Base64 form of the binary DACL is the set key, so identical DACLs count once in
			// the distinct figure while s_nDacl counts every call.
			string strDacl = Convert.ToBase64String(abDacl);
			lock (s_dacls) {
				s_dacls.Add(strDacl);
				s_nDacl++;
			}
		} catch (Exception) {
			// 集計のためだけなので、失敗しても出力は続ける
		}
	}

	private static string Ms(Phase phase)
	{
		// Converts ticks to whole milliseconds; with a frequency of 10,000,000, 25,000,000 ticks
		// give 2500.
		return (Interlocked.Read(ref s_ticks[(int)phase]) * 1000 / Stopwatch.Frequency).ToString();
	}

	private static long N(Phase phase)
	{
		return Interlocked.Read(ref s_counts[(int)phase]);
	}

	public static string WalkText()
	{
		// 行の処理時間から内訳として別に数えた時間を除いたものがセルの書込み時間
		long lCellTicks = Interlocked.Read(ref s_ticks[(int)Phase.Row])
			- Interlocked.Read(ref s_ticks[(int)Phase.Rules])
			- Interlocked.Read(ref s_ticks[(int)Phase.Ui])
			- Interlocked.Read(ref s_ticks[(int)Phase.Account])
			- Interlocked.Read(ref s_ticks[(int)Phase.Ace])
			- Interlocked.Read(ref s_ticks[(int)Phase.Lock])
			- Interlocked.Read(ref s_ticks[(int)Phase.Stat]);
		// Time since the last Reset, or 0 if Reset has never run. Example for cells: row 900 ms
		// minus rules 100, ui 50, account 200, ace 150, lock 20 and stat 80 gives 300 ms. UiPath
		// and Owner are shown but not subtracted.
		long lWalkMs = s_stopwatch != null ? s_stopwatch.ElapsedMilliseconds : 0;
		int nDistinct;
		long lDaclTotal;
		lock (s_dacls) {
			nDistinct = s_dacls.Count;
			lDaclTotal = s_nDacl;
		}
		StringBuilder sb = new StringBuilder();
		sb.Append("OutputTiming: walk=" + lWalkMs.ToString() + "ms");
		sb.Append("  list=" + Ms(Phase.List) + "ms(" + N(Phase.List).ToString() + ")");
		sb.Append("  wait=" + Ms(Phase.Wait) + "ms");
		sb.Append("  rules=" + Ms(Phase.Rules) + "ms");
		sb.Append("  ui=" + Ms(Phase.Ui) + "+" + Ms(Phase.UiPath) + "ms");
		sb.Append("  account=" + Ms(Phase.Account) + "ms(" + N(Phase.Account).ToString() + ")");
		sb.Append("  ace=" + Ms(Phase.Ace) + "ms(" + N(Phase.Ace).ToString() + ")");
		sb.Append("  lock=" + Ms(Phase.Lock) + "ms");
		sb.Append("  stat=" + Ms(Phase.Stat) + "ms(owner " + Ms(Phase.Owner) + "ms)");
		sb.Append("  cells=" + (lCellTicks * 1000 / Stopwatch.Frequency).ToString() + "ms(rows " + N(Phase.Row).ToString() + ")");
		sb.Append("  | prefetch(" + AccessRulePrefetcher.PARALLELISM.ToString() + " threads, sum): acl=" + Ms(Phase.AclRead) + "ms(" + N(Phase.AclRead).ToString() + ")");
		sb.Append("  fileinfo=" + Ms(Phase.FileInfo) + "ms");
		sb.Append("  | sidlookup=" + Ms(Phase.SidLookup) + "ms(" + N(Phase.SidLookup).ToString() + ")");
		sb.Append("  | dacl distinct=" + nDistinct.ToString() + "/" + lDaclTotal.ToString());
		return sb.ToString();
	}

	public static string PostText()
	{
		return "OutputTiming: post  reverselookup=" + Ms(Phase.ReverseLookup) + "ms  sort=" + Ms(Phase.Sort) + "ms  hyperlink=" + Ms(Phase.HyperLink) + "ms";
	}
}
