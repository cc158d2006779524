using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.ViewModels;
using FileAuthorityDesigner.Wpf.Services;
using System.Windows.Media.Imaging;

namespace FileAuthorityDesigner.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Заменён ли при запуске сохранённый сетевой путь начальным каталогом:
        /// --path в аргументах запуска не указан, а сохранённый в LayoutSettings
        /// последний путь — сетевой (UNC).
        /// </summary>
        public static bool IsStartInsteadOfNetworkPath { get; private set; }

        private static string s_strTheme = "system";

        private async void OnStartup(object sender, StartupEventArgs e)
        {
            if (Mcp.McpServer.IsMcp(e.Args))
            {
                // Element 0 is skipped and only the rest of the arguments go to the server, so
                // this branch relies on IsMcp having matched at least one argument.
                string[] mcpArgs = new string[e.Args.Length - 1];
                Array.Copy(e.Args, 1, mcpArgs, 0, mcpArgs.Length);

                int iMcpRC = 0;
                // The server runs to completion on its own MTA thread, not on the STA startup
                // thread. Join blocks startup until it finishes, then Shutdown passes its exit
                // code.
                var th = new System.Threading.Thread(() =>
                {
                    try
                    {
                        Mcp.McpServer.RunAsync(mcpArgs).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.ToString());
                        // The exit code is 1 only when the server throws; otherwise it stays 0.
                        iMcpRC = 1;
                    }
                });
                th.SetApartmentState(System.Threading.ApartmentState.MTA);
                th.Start();
                th.Join();
                Shutdown(iMcpRC);
                return;
            }

            if (Cmd.CommandMode.IsCommand(e.Args))
            {
                // The console is attached before the worker thread starts, so any output from Run
                // can reach it.
                Cmd.CommandMode.AttachParentConsoleIfNeeded();

                int iRC = 2;
                var th = new System.Threading.Thread(() =>
                {
                    iRC = Cmd.CommandMode.Run(e.Args);
                });
                th.SetApartmentState(System.Threading.ApartmentState.MTA);
                th.Start();
                th.Join();
                Shutdown(iRC);
                return;
            }
            // Global exception handler for WPF
            DispatcherUnhandledException += OnDispatcherUnhandledException;


            System.Windows.Forms.Application.EnableVisualStyles();

            FileAuthorityDesigner.Wpf.Services.WindowTheme.RegisterForAllWindows();

            var saved = FileAuthorityDesigner.Wpf.Services.LayoutSettings.Current;

            string strTheme = saved.Theme.Length > 0 ? saved.Theme : "system";
            // A saved path is used only if it is non-empty, not UNC (for example, "\\server\share"
            // falls back) and still exists.
            string strPath = (saved.LastPath.Length > 0
                              && !saved.LastPath.StartsWith("\\\\", StringComparison.Ordinal)
                              && System.IO.Directory.Exists(saved.LastPath))
                             ? saved.LastPath : StartFolder();
            string strScreenshot = null;
            double dblW = 1200, dblH = 760;
            bool boolSizeGiven = false;
            bool boolPathGiven = false;

            for (int i = 0; i < e.Args.Length; i++)
            {
                string a = e.Args[i];
                // An option in last position has no value, so it is ignored and consumes nothing.
                string? n = i + 1 < e.Args.Length ? e.Args[i + 1] : null;

                // Lower-casing lets "Dark" match SetTheme. Any unknown value falls to the system
                // theme.
                if (a == "--theme" && n != null) { strTheme = n.ToLowerInvariant(); i++; }
                else if (a == "--path" && n != null) { strPath = n; boolPathGiven = true; i++; }
                else if (a == "--screenshot" && n != null) { strScreenshot = n; i++; }
                else if (a == "--size" && n != null)
                {
                    // "1280x800" gives 1280 × 800. A malformed value keeps the defaults, but it is
                    // still consumed by the i++ below.
                    string[] parts = n.Split('x');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w) &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h))
                    {
                        dblW = w; dblH = h; boolSizeGiven = true;
                    }
                    i++;
                }
            }

            IsStartInsteadOfNetworkPath = !boolPathGiven
                && saved.LastPath.StartsWith("\\\\", StringComparison.Ordinal);

            // The theme is set before the window is built, so the Acl brushes already exist in
            // Application resources.
            SetTheme(strTheme);
            LoadConfig();
            var mainWindow = new MainWindow(strPath, strTheme);
            mainWindow.Width = dblW;
            mainWindow.Height = dblH;
            // The saved window rectangle is skipped when --size or --screenshot is given, so
            // screenshots get a fixed size.
            if (!boolSizeGiven && strScreenshot == null)
            {
                FileAuthorityDesigner.Wpf.Services.LayoutSettings.Restore(mainWindow, saved.MainWindowRect);
            }

            MainWindow = mainWindow;
            mainWindow.Show();

            if (strScreenshot != null)
            {
                await mainWindow.Ready;
                // After Ready, a short extra delay lets rendering settle before the capture.
                await System.Threading.Tasks.Task.Delay(500);
                SavePng((FrameworkElement)mainWindow.Content, strScreenshot);
                Shutdown();
            }
        }



        /// <summary>
        /// Стартовый каталог при запуске без сохранённого пути: Documents профиля,
        /// если он есть и не сетевой (UNC); иначе каталог профиля пользователя.
        /// </summary>
        private static string StartFolder()
        {
            // DoNotVerify returns the path even if the folder does not exist. The value can be
            // empty when the folder is not defined.
            string strDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(strDocuments) ||
                strDocuments.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            }

            return strDocuments;
        }
        private static void LoadConfig()
        {
            try
            {
                FADConfig.fadConval = FADConVal.ReadConfig();
            }
            catch (Exception)
            {
                FADConfig.fadConval = null;
            }
            // An unreadable or missing config falls back to defaults, so fadConval is never null
            // after this point.
            if (FADConfig.fadConval == null)
                FADConfig.fadConval = new FADConVal();

            FADLog.DetailFlag = FADConfig.fadConval.DEBUG;

            // Миграция LDAP-пароля из config в Credential Manager.
            // Если был открытый пароль — переносим запись, затираем значение в config и сохраняем config.
            try
            {
                // If the config write fails, the error is only logged and Apply still runs.
                if (LdapPasswordStore.Migrate(FADConfig.fadConval.LDAPPasswords))
                {
                    try { FADConVal.WriteConfig(FADConfig.fadConval); } catch (Exception ex) { FADLog.Error("LdapPasswordStore.Migrate", ex); }
                }
                LdapPasswordStore.Apply(FADConfig.fadConval.LDAPPasswords);
            }
            catch (Exception ex) { FADLog.Error("LdapPasswordStore.Apply", ex); }

            FADLog.Init();
            FADLog.SetErrorEventLog();

            // До любого строкового I/O в legacy-кодировках
            FileAuthorityDesigner.Lib.Encodings.EnsureCodePages();

            FileAuthorityDesigner.Lib.Messages.Init();
            FADDefine.Init_Dic();
            FADLog.WriteStart(null);

            FADLanguages.Load();

            // Перевод текстов шаблонов xlsx на язык интерфейса
            FileAuthorityDesigner.Xlsx.XlsxTemplate.Transform = FADLanguages.TranslateTemplate;
            FADEventLog.FADEventLog_init();
            AccessRuleMappingTable.EnsureMappings();

            FileAuthorityDesigner.Wpf.Services.Licence.Load();
            FADLanguages.Apply(FADConfig.fadConval.LICD);

            // Фоновое удаление устаревших undo-файлов
            Task.Run(() => { try { UndoFile.Cleanup(); } catch (Exception ex) { FADLog.Error("UndoFile.Cleanup", ex); } });

            // Фоновая регистрация источника журнала событий (только для администратора)
            if (Licence.IsAdministrator())
                Task.Run(() => EventSourceRegistration.EnsureRegistered(true));
        }

        /// <summary>
        /// Глобальный обработчик необработанных исключений UI-потока:
        /// запись в лог и сообщение пользователю.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try { FADLog.Error("App.DispatcherUnhandledException", e.Exception); } catch (Exception) { }
            System.Windows.MessageBox.Show(ErrorText.Of(e.Exception, false), Messages.Message(10788),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box.
            e.Handled = true;
        }

        public static bool IsDarkTheme()
        {
            if (s_strTheme == "dark")
                return true;
            if (s_strTheme == "light")
                return false;

            try
            {
                object objValue = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                // The value 0 means dark. A missing value yields the default 1 (light), and a
                // missing key or a non-int value also counts as light.
                return objValue is int intValue && intValue == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SetTheme(string strTheme)
        {
            // This must be set before IsDarkTheme runs below, because that method reads it.
            s_strTheme = strTheme;
            switch (strTheme)
            {
                case "light": System.Windows.Application.Current.ThemeMode = System.Windows.ThemeMode.Light; break;
                case "dark": System.Windows.Application.Current.ThemeMode = System.Windows.ThemeMode.Dark; break;
                default: System.Windows.Application.Current.ThemeMode = System.Windows.ThemeMode.System; break;
            }

            bool blnDark = IsDarkTheme();
            // The brushes are replaced on every call so that a theme change also swaps them.
            // Freezing makes them read-only and usable from any thread.
            System.Windows.Application.Current.Resources["AclAddedBrush"] = Frozen(blnDark
                ? Color.FromRgb(0x5A, 0x48, 0x1E)
                : Color.FromRgb(0xFF, 0xEC, 0xC8));
            System.Windows.Application.Current.Resources["AclChangedBrush"] = Frozen(blnDark
                ? Color.FromRgb(0x5E, 0x2A, 0x34)
                : Color.FromRgb(0xFF, 0xD6, 0xDC));
        }

        private static System.Windows.Media.SolidColorBrush Frozen(Color objColor)
        {
            var objBrush = new System.Windows.Media.SolidColorBrush(objColor);
            objBrush.Freeze();
            return objBrush;
        }


        private static void SavePng(FrameworkElement objElement, string strFile)
        {
            DpiScale objDpi = VisualTreeHelper.GetDpi(objElement);
            // Pixel size is DIP size times the monitor scale. For example, 1200 DIP at 150% gives
            // 1800 px; Ceiling keeps a fractional pixel instead of cutting it off.
            int iWidth = (int)System.Math.Ceiling(objElement.ActualWidth * objDpi.DpiScaleX);
            int iHeight = (int)System.Math.Ceiling(objElement.ActualHeight * objDpi.DpiScaleY);
            // The background is painted first so that transparent areas of the content come out in
            // the theme's background colour rather than transparent in the PNG.
            var objBack = objElement.TryFindResource("ApplicationBackgroundBrush") as Brush ?? System.Windows.SystemColors.WindowBrush;
            var objVisual = new System.Windows.Media.DrawingVisual();

            using (DrawingContext objContext = objVisual.RenderOpen())
            {
                var objRect = new Rect(0, 0, objElement.ActualWidth, objElement.ActualHeight);
                objContext.DrawRectangle(objBack, null, objRect);
                // Drawing through a VisualBrush into a rectangle at the origin renders the element
                // without its offset inside the window, so the image starts at its top-left
                // corner.
                objContext.DrawRectangle(new VisualBrush(objElement), null, objRect);
            }

            // Setting the bitmap DPI to the monitor's makes drawing in DIPs fill exactly iWidth ×
            // iHeight pixels.
            var objBitmap = new RenderTargetBitmap(iWidth, iHeight, objDpi.PixelsPerInchX, objDpi.PixelsPerInchY, PixelFormats.Pbgra32);
            objBitmap.Render(objVisual);
            // GetFullPath gives a bare file name such as "shot.png" a real directory, since
            // GetDirectoryName of a bare name is empty.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strFile))!);
            var objEncoder = new PngBitmapEncoder();
            objEncoder.Frames.Add(BitmapFrame.Create(objBitmap));

            using (System.IO.FileStream objStream = System.IO.File.Create(strFile))
                objEncoder.Save(objStream);
        }
    }
}
