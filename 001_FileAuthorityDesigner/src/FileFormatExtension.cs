/*
 * Maps a FileFormat to its output file extension; any other value gives .xlsx.
 */
namespace FileAuthorityDesigner;

public static class FileFormatExtension
{
    public static string Of(FileFormat format) => format switch {
        FileFormat.UnicodeText => ".txt",
        FileFormat.TabSeparated => ".tsv",
        _ => ".xlsx",
    };
}
