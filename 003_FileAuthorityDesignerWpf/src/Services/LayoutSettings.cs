using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 画面の配置と表示の設定（テーマ・最後のフォルダー・倍率・区切りの位置・窓の位置）。
    // プログラムのフォルダーの設定ファイル（FADConfig.xml の横の FADLayout.xml）に保存する。
    // XmlSerializer で読み書きするので public。
    [XmlRoot("LAYOUT")]
    public sealed class LayoutSettings
    {
        private const string FILE_NAME = "FADLayout.xml";

        private static readonly object s_lock = new object();
        private static LayoutSettings s_current;

        public string Theme { get; set; } = "";
        public string LastPath { get; set; } = "";
        public string AclView { get; set; } = "";
        public bool AclCheckBox { get; set; }
        /// <summary>The recent folders, "|"-joined by FolderHistory.RecentText.</summary>
        public string RecentFolders { get; set; } = "";
        public int Zoom { get; set; } = 100;
        public int ListZoom { get; set; } = 100;
        public double TreeWidth { get; set; } = 260;
        /// <summary>The file list's share of the heights of the list and the ACL pane.</summary>
        public double FileListRatio { get; set; } = 0.5;
        /// <summary>"left,top,width,height" as RectOf gives it; "" when not saved yet.</summary>
        public string MainWindowRect { get; set; } = "";
        public string ListWindowRect { get; set; } = "";

        private static string FilePath
        {
            get { return Path.Combine(AppFolder.ExeFolder, FILE_NAME); }
        }

        /// <summary>The settings of this run, read from the file on first use.</summary>
        public static LayoutSettings Current
        {
            get
            {
                lock (s_lock)
                {
                    if (s_current == null)
                    {
                        s_current = Read();
                    }
                    return s_current;
                }
            }
        }

        private static LayoutSettings Read()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (StreamReader reader = new StreamReader(FilePath))
                    {
                        LayoutSettings settings = new XmlSerializer(typeof(LayoutSettings)).Deserialize(reader) as LayoutSettings;
                        if (settings != null)
                        {
                            return settings;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A broken file gives the defaults; the next Save writes it again.
                FADLog.Error("LayoutSettings.Read", ex);
            }
            return new LayoutSettings();
        }

        public void Save()
        {
            try
            {
                lock (s_lock)
                {
                    using (StreamWriter writer = new StreamWriter(FilePath))
                    {
                        new XmlSerializer(typeof(LayoutSettings)).Serialize(writer, this);
                    }
                }
            }
            catch (Exception ex)
            {
                // The layout is not worth an error box; the run goes on with the values in memory.
                FADLog.Error("LayoutSettings.Save", ex);
            }
        }

        /// <summary>The window's position and size for saving; a maximised window gives its normal bounds.</summary>
        public static string RectOf(Window window)
        {
            Rect rect = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (rect.IsEmpty || double.IsNaN(rect.Left) || double.IsNaN(rect.Top))
            {
                return "";
            }
            return string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0}",
                rect.Left, rect.Top, rect.Width, rect.Height);
        }

        /// <summary>
        /// Puts the window where RectOf found it. False when nothing is saved, or when the place is
        /// no longer on any screen (a monitor was removed).
        /// </summary>
        public static bool Restore(Window window, string strRect)
        {
            string[] parts = (strRect ?? "").Split(',');
            double[] values = new double[4];
            if (parts.Length != 4)
            {
                return false;
            }
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            Rect rect = new Rect(values[0], values[1], Math.Max(0, values[2]), Math.Max(0, values[3]));
            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (rect.Width == 0 || rect.Height == 0 || !screen.IntersectsWith(rect))
            {
                return false;
            }
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = rect.Left;
            window.Top = rect.Top;
            window.Width = rect.Width;
            window.Height = rect.Height;
            return true;
        }
    }
}
