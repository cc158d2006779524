using System;
using System.IO;
using System.Xml;
namespace FileAuthorityDesigner.Lib
{
    //
    // Convert an exception to the message shown to the user
    //
    // The known kinds (InvalidDataException / XmlException / UnauthorizedAccessException / IOException sharing violation) become the messages 11018 / 11019 / 11020 / 11021; the choice is by the exception type (not by matching the message text), also through the inner exceptions. Others use e.Message.
    // When reading the description of LICENSE2.xml, unreadable content (11019, or an InvalidOperationException without a known text) becomes 11097; the other known texts, such as the transient sharing violation, are returned as they are.
    //
    internal static class ExceptionText
    {
        // Generic text for the exception. Only the known kinds in this class become the corresponding message text; others become e.Message.
        public static string Of(Exception? ex)
        {
            if (null == ex) { return ""; }
            string known = Known(ex);
            // A null from Known means no known kind anywhere in the chain.
            return null != known ? known : ex.Message;
        }

        // Exception text when reading the description of LICENSE2.xml.
        public static string OfXmlLoad(Exception? ex)
        {
            if (null == ex) { return ""; }
            string known = KnownXmlLoad(ex);
            return null != known ? known : ex.Message;
        }

        // Known text when reading the description of LICENSE2.xml. Unreadable content (11019, or InvalidOperationException without a known text) becomes 11097; other known texts are returned as they are.
        internal static string? KnownXmlLoad(Exception ex)
        {
            string? known = Known(ex);
            // The check compares the resulting text, so an XmlException anywhere in the chain maps
            // to 11097. E.g. an InvalidOperationException wrapping an XmlException gives 11019 and
            // then 11097. InvalidOperationException counts only as the outer exception.
            bool IsUnreadable = known == Messages.Message(11019)
                || (null == known && ex is InvalidOperationException);
            return IsUnreadable ? Messages.Message(11097) : known;
        }

        // Known text for the exception or any of its inner exceptions; null if none is known.
        internal static string? Known(Exception ex)
        {
            // Walks from the outermost exception inward, and the first known kind wins. E.g. an
            // IOException that is not a sharing violation, wrapping an XmlException, gives 11019.
            for (Exception? e = ex; null != e; e = e.InnerException)
            {
                string? known = KnownOne(e);
                if (null != known) { return known; }
            }
            return null;
        }

        // Known text for one exception in the chain. A sharing violation is an IOException whose HResult low word is 0x20/0x21.
        private static string? KnownOne(Exception ex)
        {
            // Each is an "is" test, so derived types match too. The first match decides.
            if (ex is InvalidDataException) return Messages.Message(11018);
            if (ex is XmlException) return Messages.Message(11019);
            if (ex is UnauthorizedAccessException) return Messages.Message(11020);
            if (ex is IOException && IsSharingViolation((IOException)ex)) return Messages.Message(11021);
            return null;
        }

        // The sharing violation of the file open (ERROR_SHARING_VIOLATION 0x20 / ERROR_LOCK_VIOLATION 0x21; .NET sets the Win32 code in the lower word of HResult).
        private static bool IsSharingViolation(IOException ex)
        {
            // E.g. HResult 0x80070020 masks to 0x20.
            int nWin32 = ex.HResult & 0xFFFF;
            return 0x20 == nWin32 || 0x21 == nWin32;
        }
    }
}
