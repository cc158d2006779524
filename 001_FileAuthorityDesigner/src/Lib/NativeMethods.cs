/*
 * Declares the Win32 entry points, constants and structures used for shares, server and domain
 * lookups, local groups, account/SID translation and file security. Net* calls return their status
 * as the result (NERR_Success on success), and their output buffers must go back through
 * NetApiBufferFree. Buffers from FormatMessage, GetNamedSecurityInfo and the SDDL conversion are
 * freed with LocalFree. Struct field order mirrors the native layouts and must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// Win32 declarations (kernel32, advapi32, netapi32, mpr).
	/// </summary>
	internal static class NativeMethods
	{
		public const int NERR_Success = 0;

		// SHARE_INFO_*.shi*_type
		public const uint STYPE_DISKTREE = 0;
		/// <summary>
		/// The type field can also carry flag bits, such as the special-share bit, in its high
		/// bits, so only its low bits equal these values.
		/// </summary>
		public const uint STYPE_PRINTQ = 1;
		public const uint STYPE_DEVICE = 2;
		public const uint STYPE_IPC = 3;

		/// <summary>The callback of TreeSetNamedSecurityInfo, before and after each object and on errors.</summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		public delegate void FnProgress(IntPtr pObjectName, uint status, IntPtr pInvokeSetting, IntPtr args, int securitySet);

		/// <summary>
		/// Only these members are named; other values returned by the lookups still arrive as
		/// unnamed values of this enum.
		/// </summary>
		public enum SID_NAME_USE
		{
			SidTypeDeletedAccount = 6,
			SidTypeInvalid = 7,
			SidTypeUnknown = 8,
		}

		public enum ACL_INFORMATION_CLASS
		{
			/// <summary>
			/// Used with GetAclInformation to fill ACL_SIZE_INFORMATION, whose AceCount bounds the
			/// indexes given to GetAce.
			/// </summary>
			AclSizeInformation = 2,
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHARE_INFO_1
		{
			public string shi1_netname;
			public uint shi1_type;
			public string shi1_remark;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHARE_INFO_2
		{
			public string shi2_netname;
			public uint shi2_type;
			public string shi2_remark;
			public uint shi2_permissions;
			public uint shi2_max_uses;
			public uint shi2_current_uses;
			/// <summary>
			/// Strings in these structures point into the Net* buffer and are copied when
			/// marshalled, so they stay usable after NetApiBufferFree.
			/// </summary>
			public string shi2_path;
			public string shi2_passwd;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHARE_INFO_502
		{
			public string shi502_netname;
			public uint shi502_type;
			public string shi502_remark;
			public uint shi502_permissions;
			public uint shi502_max_uses;
			public uint shi502_current_uses;
			public string shi502_path;
			public string shi502_passwd;
			public uint shi502_reserved;
			/// <summary>
			/// Points into the same buffer as the structure, so it is valid only until that buffer
			/// is freed.
			/// </summary>
			public IntPtr shi502_security_descriptor;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SERVER_INFO_101
		{
			public int sv101_platform_id;
			public string sv101_name;
			public int sv101_version_major;
			public int sv101_version_minor;
			public int sv101_type;
			public string sv101_comment;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DOMAIN_CONTROLLER_INFO
		{
			/// <summary>
			/// The controller name comes back with a leading "\\".
			/// </summary>
			public string DomainControllerName;
			public string DomainControllerAddress;
			public uint DomainControllerAddressType;
			public Guid DomainGuid;
			public string DomainName;
			public string DnsForestName;
			public uint Flags;
			public string DcSiteName;
			public string ClientSiteName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct LOCALGROUP_MEMBERS_INFO_2
		{
			/// <summary>
			/// Points into the NetLocalGroupGetMembers buffer; read or copy the SID before freeing
			/// it.
			/// </summary>
			public IntPtr lgrmi2_sid;
			public int lgrmi2_sidusage;
			public string lgrmi2_domainandname;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct LOCALGROUP_USERS_INFO_0
		{
			public string lgrui0_name;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct ACL_SIZE_INFORMATION
		{
			public uint AceCount;
			public uint AclBytesInUse;
			public uint AclBytesFree;
		}

		/// <summary>
		/// On failure the handle's IsInvalid is true and Marshal.GetLastWin32Error gives the cause.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
			uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		/// <summary>
		/// The name is a pointer the caller marshals itself. On failure the result is 0xFFFFFFFF.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", SetLastError = true)]
		public static extern uint GetFileAttributes(IntPtr fileName);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LocalFree(IntPtr mem);

		[DllImport("kernel32.dll")]
		public static extern ushort GetUserDefaultUILanguage();

		[DllImport("kernel32.dll", EntryPoint = "FormatMessageW", SetLastError = true)]
		public static extern uint FormatMessage(uint flags, IntPtr source, uint messageId, uint languageId, out IntPtr buffer, uint size, IntPtr arguments);

		/// <summary>
		/// uint.MaxValue (ATTACH_PARENT_PROCESS) attaches to the parent process's console.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool AttachConsole(uint processId);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FreeConsole();

		/// <summary>
		/// prefMaxLen 0xFFFFFFFF asks for all entries in one buffer. ERROR_MORE_DATA means
		/// resumeHandle must be passed back for the rest.
		/// </summary>
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetShareEnum(string serverName, int level, out IntPtr buffer, uint prefMaxLen, out int entriesRead, out int totalEntries, ref int resumeHandle);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr buffer);

		[DllImport("netapi32.dll")]
		public static extern int NetApiBufferFree(IntPtr buffer);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetServerGetInfo(string serverName, int level, out IntPtr buffer);

		/// <summary>
		/// nameBuffer is freed with NetApiBufferFree, and bufferType tells whether it names a
		/// workgroup or a domain.
		/// </summary>
		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out NetJoinStatus bufferType);

		[DllImport("netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode)]
		public static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, uint flags, out IntPtr domainControllerInfo);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetLocalGroupGetMembers(string serverName, string localGroupName, uint level, out IntPtr buffer, uint prefMaxLen,
			out int entriesRead, out int totalEntries, ref int resumeHandle);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		public static extern int NetUserGetLocalGroups(string serverName, string userName, uint level, uint flags, out IntPtr buffer, uint prefMaxLen,
			out int entriesRead, out int totalEntries);

		/// <summary>
		/// length is in characters, in and out. With ERROR_MORE_DATA it returns the size needed.
		/// </summary>
		[DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
		public static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

		/// <summary>
		/// The sizes are in characters and bytes. When a buffer is too small the call fails with
		/// ERROR_INSUFFICIENT_BUFFER and writes the sizes needed, which suits a second call.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "LookupAccountSidW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref uint cchName,
			StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE use);

		[DllImport("advapi32.dll", EntryPoint = "LookupAccountNameW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref uint cbSid,
			StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE use);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool GetSecurityDescriptorDacl(IntPtr securityDescriptor, out bool isDaclPresent, ref IntPtr dacl, out bool isDaclDefaulted);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool GetAclInformation(IntPtr acl, ref ACL_SIZE_INFORMATION aclInformation, uint aclInformationLength, ACL_INFORMATION_CLASS aclInformationClass);

		/// <summary>
		/// The ACE pointer points inside the ACL and is not freed separately.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool GetAce(IntPtr acl, int aceIndex, out IntPtr ace);

		[DllImport("advapi32.dll")]
		public static extern int GetLengthSid(IntPtr sid);

		/// <summary>
		/// The Get/Set/TreeSet named-security calls return a Win32 error code directly instead of
		/// setting the last error.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "TreeSetNamedSecurityInfoW")]
		public static extern uint TreeSetNamedSecurityInfo(IntPtr objectName, int objectType, uint securityInfo, IntPtr owner, IntPtr group,
			IntPtr dacl, IntPtr sacl, uint action, FnProgress fnProgress, int progressInvokeSetting, IntPtr args);

		[DllImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW")]
		public static extern uint SetNamedSecurityInfo(IntPtr objectName, int objectType, uint securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

		/// <summary>
		/// owner, group, dacl and sacl point into securityDescriptor, which alone is freed, with
		/// LocalFree.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "GetNamedSecurityInfoW")]
		public static extern uint GetNamedSecurityInfo(IntPtr objectName, int objectType, uint securityInfo, out IntPtr owner, out IntPtr group,
			out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

		[DllImport("advapi32.dll", EntryPoint = "SetFileSecurityW", SetLastError = true)]
		public static extern bool SetFileSecurity(IntPtr fileName, uint securityInformation, byte[] securityDescriptor);

		/// <summary>
		/// Revision 1 is the SDDL revision. The output string is freed with LocalFree.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "ConvertSecurityDescriptorToStringSecurityDescriptorW", SetLastError = true)]
		public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(IntPtr securityDescriptor, uint requestedStringSDRevision,
			uint securityInformation, out IntPtr stringSecurityDescriptor, out uint stringSecurityDescriptorLen);
	}

	/// <summary>NETSETUP_JOIN_STATUS of NetGetJoinInformation.</summary>
	internal enum NetJoinStatus
	{
		NetSetupUnknownStatus = 0,
		/// <summary>
		/// Workgroup means the machine is not in a domain; Domain means the name buffer holds the
		/// domain name.
		/// </summary>
		NetSetupWorkgroupName = 2,
		NetSetupDomainName = 3,
	}
}
