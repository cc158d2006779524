using System;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// When not running Escape closes; while running it cancels.
    /// </summary>
    internal static class RunKeyRule
    {
        /// <summary>
        /// Any key other than Escape is ignored. Escape during a run asks to cancel rather than
        /// closing the dialog midway.
        /// </summary>
        public static RunKeyAction OnKey(bool IsEscape, bool IsBusy)
        {
            if (!IsEscape)
            {
                return RunKeyAction.None;
            }
            return IsBusy ? RunKeyAction.RequestCancel : RunKeyAction.Close;
        }

        /// <summary>
        /// The cancel button closes the dialog only when no run is in progress.
        /// </summary>
        public static bool CancelButtonMayClose(bool IsBusy)
        {
            return !IsBusy;
        }
    }

    internal static class RunTexts
    {
        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        /// <summary>
        /// Elapsed time as m:ss.
        /// </summary>
        public static string Elapsed(TimeSpan elapsed)
        {
            // Under one second, a fixed text is shown instead of 0:00.
            if (elapsed.TotalSeconds < 1)
            {
                return M(10743);
            }
            // Minutes are not folded into hours: 125.4 s gives "2:05" and 3725 s gives "62:05".
            return ((int)elapsed.TotalMinutes).ToString()
                + ":" + elapsed.Seconds.ToString("00");
        }

        public static string ElapsedLine(TimeSpan elapsed)
        {
            return string.Format(M(10306), Elapsed(elapsed));
        }

        /// <summary>
        /// A rough duration - whole seconds, then minutes, then hours and minutes.
        /// </summary>
        public static string Duration(double dSeconds)
        {
            if (dSeconds < 60)
            {
                // Seconds are rounded up with a floor of 1, so 0 s and 0.2 s both show as 1; 59.2
                // s shows as 60.
                return string.Format(M(10311), Math.Max(1, (int)Math.Ceiling(dSeconds)));
            }
            // Minutes are rounded up: 61 s gives 2, and 3700 s gives 62, shown as 1 hour 2
            // minutes.
            int n = (int)Math.Ceiling(dSeconds / 60d);
            if (n < 60)
            {
                return string.Format(M(10312), n);
            }
            return string.Format(M(10313), n / 60, n % 60);
        }

        /// <summary>
        /// Remaining time, or the blank text when 5 seconds or less.
        /// </summary>
        public static string Remaining(double dSeconds)
        {
            // Estimates of 5 seconds or less show the blank text, not a near-zero countdown.
            return dSeconds > 5 ? string.Format(M(10309), Duration(dSeconds)) : M(10310);
        }

        /// <summary>
        /// Remove phase: elapsed, then "done / total", failures appended, and a cancel
        /// note added in front while it winds down. Total is -1 while it is not yet
        /// known and shows as "?".
        /// </summary>
        public static string RemoveProgress(FadProgress p, bool isUndoing, bool isCancelling)
        {
            string strText = string.Format(
                isUndoing ? M(10723) : M(10757),
                p.Done.ToString("#,0", FADLanguages.DisplayCulture),
                p.Total >= 0 ? p.Total.ToString("#,0", FADLanguages.DisplayCulture) : "?");
            if (p.Failed > 0)
            {
                strText += string.Format(
                    M(10724), p.Failed.ToString("#,0", FADLanguages.DisplayCulture));
            }
            // Two full-width spaces separate the elapsed time from the counts.
            strText = ElapsedLine(p.Elapsed) + "\u3000\u3000" + strText;
            if (isCancelling)
            {
                // The cancel note goes on its own line above the progress, for as long as
                // cancelling is in progress.
                strText = M(10726) + System.Environment.NewLine + strText;
            }
            return strText;
        }

        /// <summary>
        /// Batch progress: 10721 with the counted items while counting, otherwise 10771
        /// with the total (10723 while undoing), failures appended and a cancel note
        /// in front. Total is -1 while it is not yet known and shows as "?".
        /// </summary>
        public static string BatchProgress(FadProgress p, bool isUndoing, bool isCancelling)
        {
            string strTotal = p.Total >= 0
                ? p.Total.ToString("#,0", FADLanguages.DisplayCulture) : "?";
            string strText;
            if (isUndoing)
            {
                strText = string.Format(M(10723),
                    p.Done.ToString("#,0", FADLanguages.DisplayCulture), strTotal);
            }
            else if (p.Stage == FadStage.Counting)
            {
                // While counting, only the items found so far are known, so the total always shows
                // as "?".
                strText = string.Format(M(10721),
                    p.Counted.ToString("#,0", FADLanguages.DisplayCulture), "?");
            }
            else
            {
                strText = string.Format(M(10771),
                    p.Done.ToString("#,0", FADLanguages.DisplayCulture), strTotal);
            }
            if (p.Failed > 0)
            {
                strText += string.Format(
                    M(10724), p.Failed.ToString("#,0", FADLanguages.DisplayCulture));
            }
            strText = ElapsedLine(p.Elapsed) + "\u3000\u3000" + strText;
            if (isCancelling)
            {
                strText = M(10726) + System.Environment.NewLine + strText;
            }
            return strText;
        }

        /// <summary>
        /// Remove finish summary: result line, plus a cancelled note with the not
        /// written count and the not undoable count.
        /// </summary>
        public static string RemoveSummary(
            FadRunResult run,
            int nRemoved,
            int nErrors,
            string strReport)
        {
            // A null report selects the format without a report argument.
            string strText = strReport != null
                ? string.Format(
                    M(10238),
                    nRemoved.ToString("N0", FADLanguages.DisplayCulture),
                    nErrors.ToString("N0", FADLanguages.DisplayCulture),
                    strReport)
                : string.Format(
                    M(10243),
                    nRemoved.ToString("N0", FADLanguages.DisplayCulture),
                    nErrors.ToString("N0", FADLanguages.DisplayCulture));

            if (run.IsCancelled)
            {
                // On cancel, the cancelled note and the not-written count come first, on their own
                // lines.
                strText = M(10758) + System.Environment.NewLine
                    + M(10704) + run.NotWritten.ToString("N0", FADLanguages.DisplayCulture)
                    + System.Environment.NewLine + strText;
            }
            if (run.NotUndoable > 0)
            {
                strText += System.Environment.NewLine
                    + M(10734)
                    + run.NotUndoable.ToString("N0", FADLanguages.DisplayCulture);
            }
            return strText;
        }

        /// <summary>
        /// Undo finish summary - result line (cancelled / failures / OK), written count,
        /// and the failed and not-yet-undone counts when there are any.
        /// </summary>
        public static string UndoSummary(FadRunResult result)
        {
            return (result.IsCancelled ? M(10714)
                    : result.Failures.Count > 0 ? M(10702) : M(10701))
                + System.Environment.NewLine
                + M(10707)
                + result.Written.ToString("N0", FADLanguages.DisplayCulture)
                + (result.Failed > 0
                    ? "\u3000\u3000" + M(10708)
                    + result.Failed.ToString("N0", FADLanguages.DisplayCulture) : "")
                + (result.IsCancelled && result.NotWritten >= 0
                    ? "\u3000\u3000" + M(10715)
                    + result.NotWritten.ToString("N0", FADLanguages.DisplayCulture) : "");
        }
    }
}
