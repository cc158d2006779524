using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using FileAuthorityDesigner.Lib;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace FileAuthorityDesigner.Wpf.Services
{
    // Windows の「ユーザーまたはグループの選択」（オブジェクト ピッカー, IDsObjectPicker）。
    // 選んだものは SID から DOMAIN\名前 にして返す。
    internal static class ObjectPicker
    {
        private static readonly Guid CLSID_DsObjectPicker = new Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7");
        private const string CFSTR_DSOP_DS_SELECTION_LIST = "CFSTR_DSOP_DS_SELECTION_LIST";
        private const int S_OK = 0;

        // DSOP_SCOPE_INIT_INFO.flType
        private const uint DSOP_SCOPE_TYPE_TARGET_COMPUTER = 0x1;
        /// <summary>
        /// Together these make 0x7E.
        /// </summary>
        private const uint DSOP_SCOPE_TYPE_DOMAINS = 0x2 | 0x4 | 0x8 | 0x10 | 0x20 | 0x40;   // joined, enterprise, GC, external
        // DSOP_SCOPE_INIT_INFO.flScope
        private const uint DSOP_SCOPE_FLAG_STARTING_SCOPE = 0x1;
        /// <summary>
        /// Together these make 0xC0.
        /// </summary>
        private const uint DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS_GROUPS = 0x40 | 0x80;
        // users, built-in groups, well-known principals, universal / global / domain local security groups
        private const uint DSOP_FILTER_UPLEVEL = 0x2 | 0x4 | 0x8 | 0x20 | 0x80 | 0x200;
        // users, local groups, global groups, all well-known SIDs
        private const uint DSOP_DOWNLEVEL_FILTER = 0x80000001 | 0x80000002 | 0x80000004 | 0x80020000;
        private const uint DSOP_FLAG_MULTISELECT = 0x1;

        /// <summary>The browse button beside a name box.</summary>
        public static void SetupButton(Button button)
        {
            button.Content = Messages.Message(11040);
            button.ToolTip = Messages.Message(11041);
            AutomationProperties.SetName(button, Messages.Message(11040));
        }

        /// <summary>Picks into the box: one name replaces the text, several are added after it with "; ".</summary>
        public static void PickInto(Window owner, TextBox box, bool IsMulti)
        {
            List<string> names = PickOrNotify(owner, IsMulti);
            if (names == null || names.Count == 0)
            {
                return;
            }
            string strNames = string.Join("; ", names);
            // Trailing separators are dropped first, so "a;" plus b gives "a; b", not "a;; b".
            string strNow = box.Text.Trim().TrimEnd(';', ',').TrimEnd();
            // A single pick always replaces the text, even when the box held names.
            box.Text = IsMulti && strNow.Length > 0 ? strNow + "; " + strNames : strNames;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }

        /// <summary>
        /// The chosen accounts as DOMAIN\name; null when cancelled, or when the dialog could not be
        /// opened (then a message tells the user to type the name).
        /// </summary>
        public static List<string> PickOrNotify(Window owner, bool IsMulti)
        {
            try
            {
                return Pick(new WindowInteropHelper(owner).Handle, IsMulti);
            }
            catch (Exception ex)
            {
                // Any failure ends here, from creating the COM object to reading the selection. It
                // is logged, the user is warned, and null is returned.
                FADLog.Error("ObjectPicker", ex);
                MessageBox.Show(owner, Messages.Message(11042), owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private static List<string> Pick(IntPtr hWnd, bool IsMulti)
        {
            // With throwOnError true, a class that is not registered fails here and is caught by
            // PickOrNotify.
            IDsObjectPicker picker = (IDsObjectPicker)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_DsObjectPicker, true));
            int nScopeSize = Marshal.SizeOf<DSOP_SCOPE_INIT_INFO>();
            // Both scopes go in one block, back to back. The second is written at offset
            // nScopeSize.
            IntPtr pScopes = Marshal.AllocHGlobal(nScopeSize * 2);
            IntPtr pAttribute = Marshal.StringToHGlobalUni("objectSid");
            IntPtr pAttributes = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                // This PC (local users and groups, well-known SIDs) and the domains it trusts; the
                // domain is where the dialog starts when the PC is joined.
                Marshal.StructureToPtr(new DSOP_SCOPE_INIT_INFO
                {
                    cbSize = (uint)nScopeSize,
                    flType = DSOP_SCOPE_TYPE_TARGET_COMPUTER,
                    flScope = DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS_GROUPS,
                    flBothModes = DSOP_FILTER_UPLEVEL,
                    flDownlevel = DSOP_DOWNLEVEL_FILTER,
                }, pScopes, false);
                Marshal.StructureToPtr(new DSOP_SCOPE_INIT_INFO
                {
                    cbSize = (uint)nScopeSize,
                    flType = DSOP_SCOPE_TYPE_DOMAINS,
                    flScope = DSOP_SCOPE_FLAG_STARTING_SCOPE | DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS_GROUPS,
                    flBothModes = DSOP_FILTER_UPLEVEL,
                    flDownlevel = DSOP_DOWNLEVEL_FILTER,
                }, pScopes + nScopeSize, false);
                // apwzAttributeNames is an array of one pointer, to the "objectSid" string.
                Marshal.WriteIntPtr(pAttributes, pAttribute);

                // pwzTargetComputer stays zero, which means the local computer.
                DSOP_INIT_INFO init = new DSOP_INIT_INFO
                {
                    cbSize = (uint)Marshal.SizeOf<DSOP_INIT_INFO>(),
                    cDsScopeInfos = 2,
                    aDsScopeInfos = pScopes,
                    flOptions = IsMulti ? DSOP_FLAG_MULTISELECT : 0,
                    cAttributesToFetch = 1,
                    apwzAttributeNames = pAttributes,
                };
                Marshal.ThrowExceptionForHR(picker.Initialize(ref init));

                int hr = picker.InvokeDialog(hWnd, out IDataObject selections);
                Marshal.ThrowExceptionForHR(hr);
                // ThrowExceptionForHR throws only for failure codes. A cancelled dialog returns
                // S_FALSE (1), which passes it, so only this check turns a cancel into null.
                if (hr != S_OK || selections == null)
                {
                    return null;   // キャンセル (S_FALSE)
                }
                return NamesOf(selections);
            }
            finally
            {
                // These are freed only after the dialog has returned and its result has been read.
                Marshal.FreeHGlobal(pAttributes);
                Marshal.FreeHGlobal(pAttribute);
                Marshal.FreeHGlobal(pScopes);
                Marshal.ReleaseComObject(picker);
            }
        }

        /// <summary>Reads the DS_SELECTION_LIST of the dialog's data object.</summary>
        private static List<string> NamesOf(IDataObject selections)
        {
            FORMATETC format = new FORMATETC
            {
                cfFormat = (short)RegisterClipboardFormat(CFSTR_DSOP_DS_SELECTION_LIST),
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL,
            };
            selections.GetData(ref format, out STGMEDIUM medium);
            List<string> names = new List<string>();
            IntPtr pList = GlobalLock(medium.unionmember);
            try
            {
                int nCount = Marshal.ReadInt32(pList);
                int nAttributes = Marshal.ReadInt32(pList, 4);
                int nSize = Marshal.SizeOf<DS_SELECTION>();
                for (int i = 0; i < nCount; i++)
                {
                    // The list starts with two 32-bit counts (items, fetched attributes), and the
                    // items follow. On 64-bit an item is 48 bytes, so item 2 starts at 8 + 96 =
                    // 104.
                    DS_SELECTION selection = Marshal.PtrToStructure<DS_SELECTION>(pList + 8 + i * nSize);
                    // Only one attribute, objectSid, is asked for. When none was fetched, the
                    // shown name is used.
                    byte[] sid = nAttributes > 0 && selection.pvarFetchedAttributes != IntPtr.Zero
                        ? Marshal.GetObjectForNativeVariant(selection.pvarFetchedAttributes) as byte[]
                        : null;
                    names.Add(NameOf(sid, Marshal.PtrToStringUni(selection.pwzName)));
                }
            }
            finally
            {
                GlobalUnlock(medium.unionmember);
                // This frees the data object's HGLOBAL. It runs after the unlock, and also when
                // reading fails.
                ReleaseStgMedium(ref medium);
            }
            return names;
        }

        /// <summary>DOMAIN\name of the SID; the SID itself when it has no name, the shown name when there is no SID.</summary>
        private static string NameOf(byte[] sid, string strName)
        {
            if (sid == null)
            {
                return strName ?? "";
            }
            // The fetched bytes are a binary SID, read from offset 0.
            SecurityIdentifier identifier = new SecurityIdentifier(sid, 0);
            try
            {
                return identifier.Translate(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
                // A SID with no account name is returned in its S-1-… text form. Other translation
                // errors go up to PickOrNotify.
                return identifier.Value;
            }
        }

        [ComImport, Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDsObjectPicker
        {
            /// <summary>
            /// PreserveSig keeps the HRESULT as the return value, so S_FALSE from a cancelled
            /// dialog is seen rather than treated as plain success.
            /// </summary>
            [PreserveSig]
            int Initialize(ref DSOP_INIT_INFO pInitInfo);

            [PreserveSig]
            int InvokeDialog(IntPtr hwndParent, out IDataObject ppdoSelections);
        }

        /// <summary>
        /// Field order and types follow the native struct. With Sequential layout, reordering
        /// fields breaks the marshalled memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DSOP_INIT_INFO
        {
            public uint cbSize;
            public IntPtr pwzTargetComputer;
            public uint cDsScopeInfos;
            public IntPtr aDsScopeInfos;
            public uint flOptions;
            public uint cAttributesToFetch;
            public IntPtr apwzAttributeNames;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DSOP_SCOPE_INIT_INFO
        {
            public uint cbSize;
            public uint flType;
            public uint flScope;
            // DSOP_FILTER_FLAGS: DSOP_UPLEVEL_FILTER_FLAGS, then flDownlevel
            public uint flBothModes;
            public uint flMixedModeOnly;
            public uint flNativeModeOnly;
            public uint flDownlevel;
            public IntPtr pwzDcName;
            public IntPtr pwzADsPath;
            public int hr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DS_SELECTION
        {
            public IntPtr pwzName;
            public IntPtr pwzADsPath;
            public IntPtr pwzClass;
            public IntPtr pwzUPN;
            public IntPtr pvarFetchedAttributes;
            public uint flScopeType;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);
    }
}
