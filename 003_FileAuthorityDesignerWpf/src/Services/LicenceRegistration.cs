using FileAuthorityDesigner.Lib;
using PID.PIDCore;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ライセンスキーの登録と解除（ライセンス ライブラリ PID.PIDCore に頼む）。
    internal static class LicenceRegistration
    {
        /// <summary>Whether a licence key is registered on this PC.</summary>
        public static bool IsRegistered
        {
            get
            {
                PIDValues values = GlobalPIDValues.pidValues;
                // No values at all, or a VersionCode of 0, both count as not registered.
                return values != null && values.VersionCode != 0;
            }
        }

        /// <summary>The texts of the register window, by the keys of its parts.</summary>
        public static string Text(string strKey)
        {
            switch (strKey)
            {
                case "FRM_REG_TTL":
                    return Messages.Message(1044).Trim();
                case "FRM_REG_LBL_MSG":
                    return Messages.Message(10018);
                case "FRM_REG_BTN_REG":
                    return Messages.Message(1045);
                case "FRM_REG_BTN_CAN":
                    return Messages.Message(FADDefine.MESSAGE_0000000402_CANCEL);
                case "FRM_REG_MSG_ARDY":
                    return Messages.Message(10016);
                case "FRM_REG_SCC":
                    return Messages.Message(11206);
                case "FRM_REG_REG_CAN":
                    return Messages.Message(11207);
            }
            // A key with no text here is returned as it is, so a missing entry shows its key on
            // screen.
            return strKey;
        }

        /// <summary>Registers a key, and logs the licence again when it is taken.</summary>
        public static LicenceRegisterResult Register(string strKey)
        {
            // Blank keys never reach the library. Other keys are passed trimmed, so spaces around
            // a pasted key do not make it fail.
            if (string.IsNullOrWhiteSpace(strKey) || !GlobalPIDValues.Register(strKey.Trim()))
            {
                return LicenceRegisterResult.InvalidKey;
            }
            // Licence is reloaded only after a key is taken, so it reflects the new key at once.
            Licence.Load();
            return LicenceRegisterResult.Registered;
        }

        public static string MessageOf(LicenceRegisterResult result)
        {
            switch (result)
            {
                case LicenceRegisterResult.Registered:
                    return Text("FRM_REG_SCC");
                case LicenceRegisterResult.CannotWrite:
                    return Messages.Message(1123);
                case LicenceRegisterResult.Expired:
                    return Messages.Message(11208);
                case LicenceRegisterResult.UpgradeKey:
                    return Messages.Message(10717);
            }
            // InvalidKey and any other result not listed above get this general message.
            return Messages.Message(1147);
        }

        /// <summary>Removes the registered key; FAD is then the Free edition.</summary>
        public static void Unregister()
        {
            GlobalPIDValues.Unregister();
            // Licence is reloaded so it drops the removed key right away.
            Licence.Load();
        }
    }
}
