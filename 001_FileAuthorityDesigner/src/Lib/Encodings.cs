using System;
using System.Text;
namespace FileAuthorityDesigner.Lib
{
    //
    // Unify the registration and takeout of the coding provider
    //
    // CodePagesEncodingProvider covers code pages (932 and so on) that are not included in the runtime built-in set. Because the registration is thread-unsafe, it calls it in s_lock to ensure it once.
    // Getting the console output encoding is also centralized: if the console code page is valid, use it preferentially; otherwise use the ANSI code page; if that fails, use UTF-8. For 65001 it returns UTF-8 without BOM so as not to contaminate the pipe. It does not throw.
    //
    internal static class Encodings
    {
        private static readonly object s_lock = new object();
        /// <summary>
        /// Read and written only under s_lock.
        /// </summary>
        private static bool s_bRegistered = false;

        // Register CodePagesEncodingProvider once within the process.
        public static void EnsureCodePages()
        { lock (s_lock) { if (false == s_bRegistered) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); s_bRegistered = true; } } }

        // Encoding for console output.
        // consoleCodePage: Console.OutputEncoding.CodePage. Use it preferentially if it is valid.
        // ansiCodePage: Encoding.Default.CodePage (the ANSI code page).
        // When it decides to use 65001 (UTF-8), use UTF8Encoding(false) (no BOM) so as not to contaminate the pipe.
        public static Encoding ConsoleOutput(int consoleCodePage, int ansiCodePage)
        {
            // A console code page of 0 falls back to the ANSI code page. E.g. console 0 with ANSI
            // 932 gives Shift-JIS, and both 0 give UTF-8.
            int nCp = 0 != consoleCodePage ? consoleCodePage : ansiCodePage;
            if (65001 == nCp || 0 == nCp) { return new UTF8Encoding(false); }   // BOM off
            // The provider must be registered before GetEncoding for pages outside the built-in
            // set. An unknown number throws and falls back to UTF-8 without BOM.
            EnsureCodePages();
            try { return Encoding.GetEncoding(nCp); }
            catch (Exception)
            { return new UTF8Encoding(false); }
        }

        // Shift-JIS (code page 932). cp932 is not included in the runtime built-in set.
        public static Encoding ShiftJis
        { get { EnsureCodePages(); return Encoding.GetEncoding(932); } }
    }
}
