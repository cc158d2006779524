using Microsoft.Win32;
using System;
using System.IO;
//
// Registration of the Windows event log source FAD
//
namespace FileAuthorityDesigner.Lib
{
    //
    // Registration of the Windows event log source
    //
    // The source is registered in the "Application" log with the own message DLL FADEventMessage.dll in the exe folder, only when running as an Administrator and the source is either not registered or its registered message file is missing. Writing to HKLM fails without administrator rights, so it is fail-safe (without throwing).
    // Removal is done only when EventMessageFile points to the own message DLL; a registration at another location is left untouched.
    //
    internal static class EventSourceRegistration
    {
        public const string SourceName = "FAD";
        public const string LogName = "Application";
        public const string DllName = "FADEventMessage.dll";
        /// <summary>
        /// Must stay consistent with LogName and SourceName. The event log reads the source from
        /// this key.
        /// </summary>
        public const string KeyPath = "SYSTEM\\CurrentControlSet\\Services\\EventLog\\Application\\FAD";
        public const string EventMessageFileValue = "EventMessageFile";
        public const string CategoryMessageFileValue = "CategoryMessageFile";
        public const string CategoryCountValue = "CategoryCount";

        /// <summary>
        /// Absolute path of the DLL next to the exe. It is stored as the registered message file.
        /// </summary>
        public static string OwnMessageDll
        { get { return Path.Combine(AppFolder.ExeFolder, DllName); } }

        // Decide whether the registration should be done. The registration is done only when it is an Administrator, the own message DLL exists, and it either has not been registered or the registered message file is not found.
        public static bool ShouldRegister(bool IsAdmin, bool IsKeyPresent, string? strCurrentFile, bool IsCurrentFilePresent, bool IsOwnDllPresent)
        {
            // Administrator rights and the own DLL come first. Without the DLL nothing is
            // registered, even if no key exists.
            if (false == IsAdmin || false == IsOwnDllPresent) { return false; }
            if (false == IsKeyPresent) { return true; }
            // An existing key is overwritten only when its value is empty or none of its listed
            // files exists.
            return true == string.IsNullOrWhiteSpace(strCurrentFile) || false == IsCurrentFilePresent;
        }

        // Decide whether the removal should be done. Only the source whose EventMessageFile is the own message DLL is removed.
        public static bool ShouldRemove(bool IsAdmin, bool IsKeyPresent, string? strCurrentFile, string strOwnDll)
        {
            // A registration pointing anywhere else is never removed.
            return IsAdmin && IsKeyPresent && IsSamePath(strCurrentFile, strOwnDll);
        }

        // Whether they are the same path (ignoring case; normalizing quotes and relative parts).
        public static bool IsSamePath(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) { return false; }
            try
            {
                // Quotes are trimmed before GetFullPath, and relative parts resolve against the
                // current directory. An invalid path throws and counts as different.
                string fa = Path.GetFullPath(a.Trim().Trim('"'));
                string fb = Path.GetFullPath(b.Trim().Trim('"'));
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Whether any of the message files registered with ';' delimiters exists (existence is injected for testing).
        public static bool AnyFileExists(string? strFiles, Func<string, bool> exists)
        {
            if (string.IsNullOrWhiteSpace(strFiles)) { return false; }
            // EventMessageFile can list several files separated by ';', and one existing file is
            // enough. E.g. "a.dll;;\"b.dll\"" checks a.dll and b.dll and skips the empty item.
            foreach (var file in strFiles.Split(';'))
            {
                string f = file.Trim().Trim('"');
                if (f.Length > 0 && true == exists(f)) { return true; }
            }
            return false;
        }

        // Expand environment variables contained in message file paths (%ProgramFiles% and so on). Null and empty are returned as they are.
        public static string? Expand(string? strValue)
        {
            return true == string.IsNullOrEmpty(strValue) ? strValue : Environment.ExpandEnvironmentVariables(strValue);
        }

        // Read the registered message file (expanded). It is false if the source is not registered.
        public static bool ReadCurrent(out string? strCurrentFile)
        {
            strCurrentFile = null;
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath, false);
            if (null == key) { return false; }
            // Read the value without expansion; Expand expands the environment variables once.
            var value = key.GetValue(EventMessageFileValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            strCurrentFile = Expand(value as string);
            return true;
        }

        public enum RegisterOutcome
        {
            NotAdministrator,
            AlreadyRegistered,
            NoMessageDll,
            Registered,
            Failed
        }

        public enum RemoveOutcome
        {
            NotAdministrator,
            NotRegistered,
            OtherFolder,    // Another location (left untouched)
            Removed,
            Failed
        }

        // Start: register the source if it should be done and record it with the FAD diagnostic log. Fail-safe (without throwing).
        public static RegisterOutcome EnsureRegistered(bool IsAdmin)
        {
            // Without administrator rights the registry is not touched.
            if (false == IsAdmin) { return RegisterOutcome.NotAdministrator; }
            try
            {
                string strOwnDll = OwnMessageDll;
                bool IsKeyPresent = ReadCurrent(out var strCurrentFile);
                bool IsCurrentFilePresent = AnyFileExists(strCurrentFile, File.Exists);
                bool IsOwnDllPresent = File.Exists(strOwnDll);
                if (false == ShouldRegister(true, IsKeyPresent, strCurrentFile, IsCurrentFilePresent, IsOwnDllPresent))
                {
                    // NoMessageDll is reported only when the own DLL is missing and no working
                    // registration exists. A working registration from elsewhere gives
                    // AlreadyRegistered.
                    if (false == IsOwnDllPresent && false == (IsKeyPresent && IsCurrentFilePresent))
                    { FADLog.Summary("EventSourceRegistration: FADEventMessage.dll is not in the exe folder. Not registered."); return RegisterOutcome.NoMessageDll; }
                    return RegisterOutcome.AlreadyRegistered;
                }
                using (var key = Registry.LocalMachine.CreateSubKey(KeyPath, true))
                {
                    // Both values are ExpandString pointing to the own DLL, and the category count
                    // is 1.
                    key!.SetValue(EventMessageFileValue, strOwnDll, RegistryValueKind.ExpandString);
                    key.SetValue(CategoryMessageFileValue, strOwnDll, RegistryValueKind.ExpandString);
                    key.SetValue(CategoryCountValue, 1, RegistryValueKind.DWord);
                }
                // Here IsKeyPresent true means the key existed but none of its files was found.
                FADLog.Summary("EventSourceRegistration: registered the event log source FAD (" + (IsKeyPresent ? "the file it pointed to was missing" : "new") + ").");
                return RegisterOutcome.Registered;
            }
            catch (Exception ex)
            {
                // The log call is wrapped so that a logging failure cannot escape the fail-safe
                // catch.
                try { FADLog.Summary("EventSourceRegistration: could not register the event log source FAD: " + ex.GetType().Name + ": " + ex.Message); }
                catch (Exception) { }
                return RegisterOutcome.Failed;
            }
        }

        // Remove the source only when it was registered from this exe folder. Fail-safe (without throwing).
        public static RemoveOutcome Remove(bool IsAdmin, out string strDetail)
        {
            strDetail = "";
            if (false == IsAdmin) { return RemoveOutcome.NotAdministrator; }
            try
            {
                bool IsKeyPresent = ReadCurrent(out var strCurrentFile);
                if (false == IsKeyPresent) { return RemoveOutcome.NotRegistered; }
                // strDetail returns the registered path so the caller can show where it points.
                if (false == ShouldRemove(true, IsKeyPresent, strCurrentFile, OwnMessageDll))
                { strDetail = strCurrentFile ?? ""; return RemoveOutcome.OtherFolder; }
                // With false as the second argument, a key already deleted does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
                FADLog.Summary("EventSourceRegistration: removed the event log source FAD.");
                return RemoveOutcome.Removed;
            }
            catch (Exception ex)
            {
                strDetail = ex.Message;
                FADLog.Summary("EventSourceRegistration: could not remove the event log source FAD: " + ex.GetType().Name + ": " + ex.Message);
                return RemoveOutcome.Failed;
            }
        }
    }
}
