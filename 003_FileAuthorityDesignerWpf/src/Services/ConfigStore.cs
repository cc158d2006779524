/*
 * Writes the shared configuration values and returns true on success. With no configuration loaded
 * it returns false and writes nothing. A write failure is logged and shown in a message box owned
 * by the given window, or an unowned one when owner is null, and returns false.
 */
using System.Windows;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 設定の保存入口。
    internal static class ConfigStore
    {
        public static bool Save(Window owner)
        {
            if (FADConfig.fadConval == null)
                return false;
            try
            {
                FADConVal.WriteConfig(FADConfig.fadConval);
                return true;
            }
            catch (System.Exception ex)
            {
                FADLog.Error("", ex);
                if (owner != null)
                    MessageBox.Show(owner, ex.Message, owner.Title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(ex.Message, "File Authority Designer",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
