namespace FileAuthorityDesigner.Wpf.Services;

using FileAuthorityDesigner.Lib;
using System;
using System.Windows;
using System.Windows.Controls;

// Window plumbing shared by the dialogs: a browse dialog that starts
// where the current path points, the live-region announce for a
// validation error, and opening a file the way the running system does.
internal static class WindowHelpers
{
    // Start a file dialog where the current path points, so Browse
    // opens where the text starts. A directory part goes in
    // InitialDirectory, the file part in FileName. Nothing to start
    // from leaves the dialog where it always was.
    public static void SetInitial(Microsoft.Win32.FileDialog dialog, string? strPath)
    {
        // Whitespace-only text counts as nothing to start from, the same as null.
        if (strPath == null || strPath.Trim() == "")
        {
            return;
        }

        // Example: "C:\data\a.txt" gives InitialDirectory "C:\data" and FileName "a.txt". A bare
        // "a.txt" gives an empty directory, and a root such as "C:\" gives a null one. If an
        // ArgumentException is thrown, anything already set before it stays set.
        try
        {
            dialog.InitialDirectory = System.IO.Path.GetDirectoryName(strPath);
            dialog.FileName = System.IO.Path.GetFileName(strPath);
        }
        catch (ArgumentException)
        {
        }
    }

    // A screen reader does not know a control's text has changed, so the
    // user hears the old one or nothing at all. Marking the control as a
    // live region and then raising the change makes the new text read out.
    public static void Announce(TextBlock text)
    {
        // Assertive interrupts whatever the reader is saying, so the error is heard at once.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(text, System.Windows.Automation.AutomationLiveSetting.Assertive);
        // FromElement returns only a peer that already exists. CreatePeerForElement makes one when
        // there is none, and can still give null, hence the ?. below.
        var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(text)
            ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(text);
        peer?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    // Open a file the way the running system does. UseShellExecute hands
    // the path to the shell, so the file opens with its association the
    // same as a double click.
    public static void OpenFile(Window owner, string strFile, string strLogName)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(strFile) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            // Any failure, such as a missing file or no associated program, is logged and shown as
            // a warning owned by the window. Nothing is rethrown.
            FADLog.Error(strLogName, error);
            MessageBox.Show(owner, ErrorText.Of(error, false), owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Ask whether to open a file that was just saved, and open it when the
    // user says so.
    public static void AskOpen(Window owner, string strMessage, string strFile, string strLogName)
    {
        // The caller's message comes first and text 10162 goes on a new line after it. Only Yes
        // opens the file.
        if (MessageBox.Show(
                owner,
                strMessage + Environment.NewLine + Messages.Message(10162),
                owner.Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            OpenFile(owner, strFile, strLogName);
        }
    }

    // A window larger than the usable area draws its edges off the
    // screen, so it cannot be resized or closed comfortably. On Loaded the
    // window is shrunk to the work area and moved back inside it. Nothing
    // moves on a screen that already fits.
    public static void KeepInWorkArea(Window window)
    {
        // The handler stays attached and runs on every Loaded of the window.
        window.Loaded += (_, _) =>
        {
            // SystemParameters.WorkArea is the primary screen minus the taskbar, in WPF units.
            Rect work = SystemParameters.WorkArea;
            if (window.SizeToContent != SizeToContent.Manual)
            {
                // The limit goes in before SizeToContent measures, or
                // keeping inside the screen undoes what SizeToContent
                // computed.
                window.MaxHeight = Math.Min(window.MaxHeight, work.Height);
                window.MaxWidth = Math.Min(window.MaxWidth, work.Width);
                // Forces the measure now, so the Actual sizes read below reflect the new limits.
                window.UpdateLayout();
            }
            if (window.Height > work.Height)
            {
                // MinHeight is lowered first, because a MinHeight above the work area would win
                // over the Height set next. The same applies to the width below.
                window.MinHeight = Math.Min(window.MinHeight, work.Height);
                window.Height = work.Height;
            }
            if (window.Width > work.Width)
            {
                window.MinWidth = Math.Min(window.MinWidth, work.Width);
                window.Width = work.Width;
            }
            // Example: work area from 0 to 1040 high, Top 600, height 700. Then Top becomes Max(0,
            // 1040 - 700) = 340.
            double h = Math.Min(window.ActualHeight, work.Height);
            double w = Math.Min(window.ActualWidth, work.Width);
            if (window.Top + h > work.Bottom)
            {
                window.Top = Math.Max(work.Top, work.Bottom - h);
            }
            if (window.Left + w > work.Right)
            {
                window.Left = Math.Max(work.Left, work.Right - w);
            }
            // Right and bottom are fixed first, then top and left, so when both sides overflow,
            // the top-left corner stays visible.
            if (window.Top < work.Top)
            {
                window.Top = work.Top;
            }
            if (window.Left < work.Left)
            {
                window.Left = work.Left;
            }
        };
    }

    // Widen each column so its header text fits. The measured header plus
    // room for the sort glyph and padding sets MinWidth, and a fixed Width
    // that is narrower is raised to it. Star and auto widths are left to
    // the grid.
    public static void FitHeaders(Window owner, DataGrid grid)
    {
        try
        {
            // PixelsPerDip makes the measured width match the monitor's scaling.
            double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner).PixelsPerDip;
            // Measured at normal weight, whatever weight the grid uses.
            var typeface = new System.Windows.Media.Typeface(grid.FontFamily, grid.FontStyle, FontWeights.Normal, grid.FontStretch);
            foreach (DataGridColumn column in grid.Columns)
            {
                // Only plain string headers are measured. Templated, null or empty headers keep
                // their widths.
                if (column.Header is not string header || header.Length == 0)
                {
                    continue;
                }
                var text = new System.Windows.Media.FormattedText(
                    header,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    grid.FontSize,
                    System.Windows.Media.Brushes.Black,
                    dpi);
                // 28 is the room for the sort glyph and padding. Example: a header 61.3 wide gives
                // Ceiling(89.3) = 90.
                double width = Math.Ceiling(text.WidthIncludingTrailingWhitespace + 28);
                if (column.MinWidth < width)
                {
                    column.MinWidth = width;
                }
                if (column.Width.IsAbsolute && column.Width.Value < width)
                {
                    column.Width = new DataGridLength(width);
                }
            }
        }
        catch (Exception error)
        {
            // A failure part way through leaves the columns already widened as they are.
            FADLog.Error("", error);
        }
    }

    // The nearest element of type T at or above the given one, such as
    // the row or cell a click came from. A text run has no visual parent,
    // so its logical parent is followed. null when there is none.
    public static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null && element is not T)
        {
            element = element is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return element as T;
    }

    // The first element of type T below the given one, depth first: a
    // part a control builds from its template, such as its ScrollViewer
    // or items panel. null when there is none.
    public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            T? found = child as T ?? FindVisualChild<T>(child);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
