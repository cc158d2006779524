/*
 * Carries the progress and the outcome of a bulk apply run. The caller updates the running
 * counters of a FadProgressReporter. Tick turns them into a FadProgress snapshot at most once per
 * Interval, and Final always sends one at the Done stage. Exceptions thrown by the progress
 * receiver are recorded in the shared FadRunResult instead of stopping the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FileAuthorityDesigner.Core;

/// <summary>
///     処理の進み具合の 1 回ぶん
/// </summary>
internal sealed class FadProgress
{
    /// <summary>
    /// IsTotalKnown is true for any Total of 0 or more.
    /// </summary>
    public const long TotalUnknown = -1;

    public FadStage Stage;
    public string CurrentPath;
    /// <summary>
    ///     済んだ項目数
    /// </summary>
    public long Done;
    public long Total; // TotalUnknown のとき分からない
    public long Succeeded;
    public long Skipped;
    public long Failed;
    public long Counted;
    public TimeSpan Elapsed;

    public bool IsTotalKnown
    {
        get { return Total >= 0; }
    }
}

/// <summary>
///     一括適用の結果
/// </summary>
internal sealed class FadRunResult
{
    public bool IsCancelled;
    public string RootPath;
    public string LastPath;
    public long Written;
    public long Skipped;
    public long Failed;
    /// <summary>
    /// NotWritten and Total start at -1 rather than 0.
    /// </summary>
    public long NotWritten = -1;
    public long Total = -1;
    public string UndoFile;
    public long NotUndoable;
    public long ProtectedOnCancel;
    public List<KeyValuePair<string, string>> Failures = new List<KeyValuePair<string, string>>();
    public long CallbackErrorsDropped;

    public List<string> CallbackErrors = new List<string>();

    public const int CallbackErrorsMax = 1000;

    /// <summary>
    ///     失敗を記録し、Failed を数える
    /// </summary>
    internal void AddFailure(string path, string reason)
    {
        Failed++;
        Failures.Add(new KeyValuePair<string, string>(path, reason));
    }

    /// <summary>
    ///     呼び出し側のコールバックで起きた例外を記録する（上限を超えたぶんは数だけ数える）
    /// </summary>
    internal void AddCallbackError(string text)
    {
        // Only the first CallbackErrorsMax texts are kept; later ones just raise
        // CallbackErrorsDropped, so a receiver that throws on every report cannot grow the list
        // without limit.
        if (CallbackErrors.Count < CallbackErrorsMax)
        {
            CallbackErrors.Add(text);
            return;
        }
        CallbackErrorsDropped++;
    }

    public TimeSpan Elapsed;
}

/// <summary>
///     進み具合を集計し、間引いて通知する
/// </summary>
internal sealed class FadProgressReporter
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Elapsed and the throttling are measured from when the reporter is created.
    /// </summary>
    private readonly Stopwatch m_watch = Stopwatch.StartNew();
    private readonly IProgress<FadProgress> m_progress;
    private readonly FadRunResult m_result;
    private TimeSpan m_lastSent = TimeSpan.MinValue;
    private long m_total = FadProgress.TotalUnknown;

    public long Total
    {
        // Only Total is read and written through Interlocked; the other counters are plain fields.
        get { return Interlocked.Read(ref m_total); }
        set { Interlocked.Exchange(ref m_total, value); }
    }

    public FadStage Stage = FadStage.Writing;
    public string CurrentPath;
    public long Succeeded;
    public long Skipped;
    public long Failed;
    public long Counted;
    public int SentCount;

    public FadProgressReporter(IProgress<FadProgress> progress, FadRunResult result)
    {
        m_progress = progress;
        m_result = result;
    }

    /// <summary>
    ///     済んだ項目数
    /// </summary>
    public long Done
    {
        // Counted is not part of Done.
        get { return Succeeded + Skipped + Failed; }
    }

    public TimeSpan Elapsed
    {
        get { return m_watch.Elapsed; }
    }

    public void Tick()
    {
        var now = m_watch.Elapsed;
        // MinValue means nothing has been sent yet. It is tested first, so the first Tick always
        // sends and now - MinValue, which would overflow, is never computed.
        if (m_lastSent != TimeSpan.MinValue && now - m_lastSent < Interval)
        {
            return;
        }
        Send(now);
    }

    /// <summary>
    ///     終わりの報告
    /// </summary>
    public void Final()
    {
        // Sends without regard to Interval, so the final counts always go out.
        Stage = FadStage.Done;
        Send(m_watch.Elapsed);
    }

    private void Send(TimeSpan now)
    {
        // The send time is stored even when there is no receiver or Report throws, so throttling
        // keeps counting from this attempt.
        m_lastSent = now;
        if (m_progress == null)
        {
            return;
        }
        var e = new FadProgress
        {
            Stage = Stage,
            CurrentPath = CurrentPath,
            Succeeded = Succeeded,
            Skipped = Skipped,
            Failed = Failed,
            Counted = Counted,
            Done = Done,
            Total = Total,
            Elapsed = now,
        };
        try
        {
            m_progress.Report(e);
            // SentCount counts only the reports that returned normally.
            SentCount = SentCount + 1;
        }
        catch (Exception ex)
        {
            // 受け手の例外で作業を止めず、結果へ記録する
            if (m_result != null)
            {
                m_result.AddCallbackError("IProgress.Report: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
