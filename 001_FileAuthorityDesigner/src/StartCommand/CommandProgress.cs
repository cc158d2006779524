/*
 * Shows elapsed-time progress on standard error while a command runs. A timer calls the caller's
 * text function every five seconds. On a terminal it redraws a single line with a carriage return
 * and pads it to erase leftovers; when standard error is redirected it writes one line per tick.
 * When stdout is a terminal too, Console.Out is wrapped in ClearingWriter, which erases the
 * progress line before each write and records whether output stopped mid-line, so Show waits for a
 * line break. m_lock guards all of this state. Dispose stops the timer, clears the line and
 * restores Console.Out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.StartCommand
{
    // コマンド実行中に標準エラーへ出す経過表示。
    // /progress true|false で表示の有無を明示できる。
    internal sealed class CommandProgress : IDisposable
    {
        /// <summary>
        /// Null until TakeOption finds the option; after that it overrides the terminal check in
        /// IsEnabled.
        /// </summary>
        public static bool? Setting { get; set; }

        // 明示指定が無ければ、標準エラーが端末のときだけ表示する
        public static bool IsEnabled
        {
            get
            {
                if (Setting.HasValue) return Setting.Value;
                // If reading the redirect state throws, no progress is shown.
                try { return !Console.IsErrorRedirected; }
                catch (Exception) { return false; }
            }
        }

        public const int INTERVAL_MILLISECONDS = 5000;
        public const string OPTION = "/progress";

        // 引数から "/progress true|false" を取り除き、その値を Setting に入れる
        public static string[] TakeOption(string[] args)
        {
            // The search starts at index 1, so args[0] is never taken as the option, and fewer
            // than three arguments cannot hold that entry plus the pair.
            if (args == null || args.Length < 3) return args;
            for (int i = 1; i + 1 < args.Length; i++)
            {
                bool enabled;
                // A pair whose value is not true or false stays in args, and the analyzer later
                // rejects it as an unknown option.
                if (args[i].Trim().ToLower() != OPTION || !bool.TryParse(args[i + 1].Trim(), out enabled))
                    continue;
                // For /dir C:\x /progress false, i is 2, the copy keeps the first two entries and
                // Setting becomes false. The recursion then removes any further pair, and the last
                // pair decides Setting.
                string[] shifted = new string[args.Length - 2];
                Array.Copy(args, 0, shifted, 0, i);
                Array.Copy(args, i + 2, shifted, i, args.Length - i - 2);
                Setting = enabled;
                return TakeOption(shifted);
            }
            return args;
        }

        public static CommandProgress Start(Func<TimeSpan, string> text)
        {
            // Returns null when the display is disabled or setup fails; a using statement accepts
            // null, so callers can wrap the work either way.
            if (!IsEnabled) return null;
            try { return new CommandProgress(text); }
            catch (Exception e) { FADLog.Error("CommandProgress.Start", e); return null; }
        }

        readonly Func<TimeSpan, string> m_text;
        readonly bool m_IsConsole;           // 標準エラーが端末のとき true
        readonly TextWriter m_error;
        readonly object m_lock = new object();
        readonly Stopwatch m_stopwatch = Stopwatch.StartNew();
        Timer m_timer;
        int m_nShownWidth;
        TextWriter m_originalOut;
        bool m_IsStopped;
        bool m_IsOutLineOpen;

        private CommandProgress(Func<TimeSpan, string> text)
        {
            m_text = text;
            m_error = Console.Error;
            m_IsConsole = !Console.IsErrorRedirected;
            // stdout への出力と進度表示の消去が衝突しないよう差し替える
            if (m_IsConsole && !Console.IsOutputRedirected)
            {
                // Console.Out is wrapped only when both streams are terminals, since only then do
                // body text and the progress line share one screen line.
                m_originalOut = Console.Out;
                Console.SetOut(new ClearingWriter(this, m_originalOut));
            }
            // The first tick comes after INTERVAL_MILLISECONDS, so runs shorter than five seconds
            // show nothing. Ticks run on a thread-pool thread and are kept apart from the writer
            // by m_lock.
            m_timer = new Timer(delegate { Show(); }, null, INTERVAL_MILLISECONDS, INTERVAL_MILLISECONDS);
        }

        public static string ElapsedText(TimeSpan elapsed)
        {
            // Minutes are not wrapped into hours: 65 s gives 1:05 and 3700 s gives 61:40.
            return ((int)elapsed.TotalMinutes).ToString() + ":" + elapsed.Seconds.ToString("00");
        }

        void Show()
        {
            lock (m_lock)
            {
                // 本文の行の途中では表示しない。本文と本文の境でだけ再開する
                if (m_IsStopped ||
                    (m_originalOut != null && m_IsOutLineOpen))
                    return;
                try
                {
                    string strText = m_text(m_stopwatch.Elapsed);
                    // Empty text skips this tick and leaves the line already shown.
                    if (string.IsNullOrEmpty(strText)) return;

                    if (!m_IsConsole) // パイプ等へは上書きさせず間隔ごとに 1 行
                    {
                        m_error.WriteLine(strText);
                        m_error.Flush();
                        return;
                    }

                    // 端末幅を超えると描画行が改行して残るため、列幅をそろえてから描く
                    strText = FitWidth(strText, ConsoleWidth() - 1);
                    int nDisplayWidth = DisplayWidth(strText);
                    // Padding covers the tail of a longer earlier text: a shown width of 30 and a
                    // new width of 25 add 5 spaces after the redraw.
                    string strPad = m_nShownWidth > nDisplayWidth
                        ? new string(' ', m_nShownWidth - nDisplayWidth) : "";
                    m_error.Write("\r" + strText + strPad);
                    m_error.Flush();
                    // Kept at 1 or more so that ClearLine still erases after a text that was cut
                    // to zero columns.
                    m_nShownWidth = Math.Max(nDisplayWidth, 1);
                }
                catch (Exception e) { FADLog.Error("CommandProgress.Show", e); }
            }
        }

        void ClearLine()
        {
            // Dispose and ClearingWriter call this with m_lock held; a width of 0 means nothing is
            // on screen.
            if (m_nShownWidth <= 0) return;
            try
            {
                m_error.Write("\r" + new string(' ', m_nShownWidth) + "\r");
                m_error.Flush();
            }
            catch (Exception) { }
            // Reset even when the write failed, so a broken stream is not retried on every output.
            m_nShownWidth = 0;
        }

        public void Dispose()
        {
            Timer timer;
            lock (m_lock)
            {
                // A second Dispose returns here.
                if (m_IsStopped) return;
                m_IsStopped = true;
                timer = m_timer;
                m_timer = null;
                ClearLine();
                if (m_originalOut != null)
                {
                    Console.SetOut(m_originalOut);
                    m_originalOut = null;
                }
            }
            // The timer is disposed outside the lock; a tick already waiting on the lock then sees
            // m_IsStopped and returns.
            if (timer != null) timer.Dispose();
        }

        static int ConsoleWidth()
        {
            // A width of 10 or less, or an exception when there is no console buffer, falls back
            // to 80.
            try { int nWidth = Console.BufferWidth; return nWidth > 10 ? nWidth : 80; }
            catch (Exception) { return 80; }
        }

        // 東アジア全角はコンソール上 2 セル幅を占める
        public static int DisplayWidth(string str)
        {
            int nWidth = 0;
            foreach (char c in str) nWidth += CharWidth(c);
            return nWidth;
        }

        /// <summary>
        /// Cuts before the first character that would pass nMax: 日本ab with nMax 3 keeps only 日,
        /// because 本 brings the width to 4.
        /// </summary>
        public static string FitWidth(string str, int nMax)
        {
            int nWidth = 0;
            for (int i = 0; i < str.Length; i++)
            {
                nWidth += CharWidth(str[i]);
                if (nWidth > nMax) return str.Substring(0, i);
            }
            return str;
        }

        static int CharWidth(char c)
        {
            // Characters in the listed ranges count as 2 columns and all others, including
            // everything below 0x1100, as 1; each UTF-16 unit is measured separately.
            return (c >= 0x1100 && (c <= 0x115F ||
                (c >= 0x2E80 && c <= 0xA4CF) ||
                (c >= 0xAC00 && c <= 0xD7A3) ||
                (c >= 0xF900 && c <= 0xFAFF) ||
                (c >= 0xFE30 && c <= 0xFE4F) ||
                (c >= 0xFF00 && c <= 0xFF60) ||
                (c >= 0xFFE0 && c <= 0xFFE6))) ? 2 : 1;
        }

        /// <summary>
        /// Wraps the real Console.Out. Each write first erases the progress line and then records
        /// in m_IsOutLineOpen whether output ended mid-line, all under the owner's lock, so a tick
        /// cannot draw between the two steps.
        /// </summary>
        sealed class ClearingWriter : TextWriter
        {
            readonly CommandProgress m_owner;
            readonly TextWriter m_inner;
            public override System.Text.Encoding Encoding { get { return m_inner.Encoding; } }

            public ClearingWriter(CommandProgress owner, TextWriter inner)
                : base(inner.FormatProvider)
            {
                m_owner = owner;
                m_inner = inner;
                // Copies the inner writer's newline, so WriteLine calls that go through the base
                // class end lines the same way.
                CoreNewLine = inner.NewLine.ToCharArray();
            }

            void Before() { m_owner.ClearLine(); }
            void After(string str)
            {
                // Only the last written character matters: text ending in a line feed closes the
                // line and lets Show draw again.
                if (!string.IsNullOrEmpty(str))
                    m_owner.m_IsOutLineOpen = str[str.Length - 1] != '\n';
            }

            public override void Write(char value) { lock (m_owner.m_lock) { Before(); m_inner.Write(value); After(value.ToString()); } }
            public override void Write(char[] buffer, int index, int count)
            {
                lock (m_owner.m_lock)
                {
                    Before();
                    m_inner.Write(buffer, index, count);
                    if (buffer != null && count > 0) After(new string(buffer, index + count - 1, 1));
                }
            }
            public override void Write(string value) { lock (m_owner.m_lock) { Before(); m_inner.Write(value); After(value); } }
            public override void WriteLine() { lock (m_owner.m_lock) { Before(); m_inner.WriteLine(); m_owner.m_IsOutLineOpen = false; } }
            public override void WriteLine(string value) { lock (m_owner.m_lock) { Before(); m_inner.WriteLine(value); m_owner.m_IsOutLineOpen = false; } }
            public override void Flush() { m_inner.Flush(); }
        }
    }
}
