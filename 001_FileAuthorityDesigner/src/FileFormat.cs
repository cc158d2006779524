namespace FileAuthorityDesigner
{
    /// <summary>
    /// The format of a saved list: xlsx, Unicode text (.txt) or tab-separated text (.tsv).
    /// </summary>
    public enum FileFormat
    {
        OpenXMLWorkbook,
        UnicodeText,
        TabSeparated
    }
}
