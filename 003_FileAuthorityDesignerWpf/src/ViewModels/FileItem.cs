namespace FileAuthorityDesigner.Wpf.ViewModels;

using System;
using System.ComponentModel;

/// <summary>One folder content row (file / subfolder) of the open folder. Owner is filled in later
/// and notifies the view when it changes.</summary>
public sealed class FileItem : INotifyPropertyChanged
{
    private string m_strOwner = "";

    public string Name      { get; set; }
    public string FullPath  { get; set; }
    public bool IsDirectory { get; set; }
    public long Size        { get; set; }
    public DateTime Created  { get; set; }
    public DateTime Modified { get; set; }

    /// <summary>Display tone of the row; "" for none.</summary>
    public string Tone       { get; set; } = "";

    /// <summary>Size column: empty for folders, in KB otherwise (thousands-separated),
    /// "1 KB" for files under 1024 bytes and "0 KB" for empty files.</summary>
    public string SizeText => IsDirectory ? ""
        : Size < 1024 ? (Size == 0 ? "0" : "1") + " KB"
        : (Size / 1024).ToString("N0", FADLanguages.DisplayCulture) + " KB";

    public string CreatedText  => FormatDate(Created);
    public string ModifiedText => FormatDate(Modified);

    public string Owner
    {
        get => m_strOwner;
        // Only Owner raises PropertyChanged. Other properties changed after binding do not refresh
        // the view.
        set { if(m_strOwner != value) { m_strOwner = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Owner))); } }
    }

    /// <summary>
    /// "g" is the short date plus short time of the display culture.
    /// </summary>
    private static string FormatDate(DateTime date) => date.ToString("g", FADLanguages.DisplayCulture);

    public override string ToString() => Name ?? "";

    public event PropertyChangedEventHandler? PropertyChanged;
}
