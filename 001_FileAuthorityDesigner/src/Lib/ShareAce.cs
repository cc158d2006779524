/*
 * Reads the DACL of a native security descriptor into an ordered array of ShareAce values, one for
 * each ACE that can be read, holding its type, flags, rights mask and account name. Every ACE is
 * read through the ACCESS_ALLOWED_ACE layout: header, mask, then the SID starting at SidStart.
 * Names are resolved on the local machine, with one retry when the buffers are too small.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// 共有のセキュリティ記述子から読んだ ACE 一件
	/// </summary>
	internal struct ShareAce
	{
		private const int ERROR_INSUFFICIENT_BUFFER = 122;

		public string Name;
		public AceType aceType;
		public FileSystemRights fileSystemRights;
		public AceFlags aceFlags;

		/// <summary>DACL の ACE を並び順に取り出す。DACL が読めないときは null</summary>
		public static ShareAce[] FromSecurityDescriptor(IntPtr pSecurityDescriptor)
		{
			if (pSecurityDescriptor == IntPtr.Zero)
				return null;
			IntPtr pAcl = IntPtr.Zero;
			try
			{
				List<ShareAce> aces = new List<ShareAce>();
				bool IsDaclPresent, IsDaclDefaulted;
				if (!NativeMethods.GetSecurityDescriptorDacl(pSecurityDescriptor, out IsDaclPresent, ref pAcl, out IsDaclDefaulted))
					return null;
				// A present but null DACL gives null, while an absent DACL gives an empty array.
				// Any exception also gives null.
				if (IsDaclPresent && pAcl == IntPtr.Zero)
					return null;
				if (IsDaclPresent)
				{
					NativeMethods.ACL_SIZE_INFORMATION sizeInfo = new NativeMethods.ACL_SIZE_INFORMATION();
					NativeMethods.GetAclInformation(pAcl, ref sizeInfo, (uint)Marshal.SizeOf(typeof(NativeMethods.ACL_SIZE_INFORMATION)), NativeMethods.ACL_INFORMATION_CLASS.AclSizeInformation);
					// An ACE that GetAce cannot read is skipped, so the array can be shorter than
					// AceCount.
					for (int i = 0; i < sizeInfo.AceCount; i++)
					{
						ShareAce ace = new ShareAce();
						if (GetOne(pAcl, i, ref ace))
							aces.Add(ace);
					}
				}
				return aces.ToArray();
			}
			catch
			{
				return null;
			}
		}

		private static bool GetOne(IntPtr pAcl, int index, ref ShareAce ace)
		{
			IntPtr pAce;
			bool IsGot = NativeMethods.GetAce(pAcl, index, out pAce);
			if (IsGot)
			{
				ACCESS_ALLOWED_ACE aceData = (ACCESS_ALLOWED_ACE)Marshal.PtrToStructure(pAce, typeof(ACCESS_ALLOWED_ACE));
				ace.aceType = (AceType)aceData.Header.AceType;
				ace.fileSystemRights = (FileSystemRights)aceData.Mask;
				ace.aceFlags = (AceFlags)aceData.Header.AceFlags;
				ace.Name = LookupName(GetSid(pAce));
			}
			return IsGot;
		}

		private static byte[] GetSid(IntPtr pAce)
		{
			// The SID starts at SidStart's offset, 8 bytes in (a 4-byte header, then the 4-byte
			// mask), and its length is read from the SID itself.
			IntPtr pSid = IntPtr.Add(pAce, (int)Marshal.OffsetOf(typeof(ACCESS_ALLOWED_ACE), "SidStart"));
			int nLength = NativeMethods.GetLengthSid(pSid);
			byte[] sid = new byte[nLength];
			Marshal.Copy(pSid, sid, 0, nLength);
			return sid;
		}

		/// <summary>自機で SID を "ドメイン\アカウント" に解く。解けなければ空文字</summary>
		private static string LookupName(byte[] sid)
		{
			NativeMethods.SID_NAME_USE eUse;
			StringBuilder sbName = new StringBuilder();
			uint nNameLen = (uint)sbName.Capacity;
			StringBuilder sbDomain = new StringBuilder();
			uint nDomainLen = (uint)sbDomain.Capacity;
			int nError = 0;
			// The first call uses the builders' default capacity. On ERROR_INSUFFICIENT_BUFFER the
			// call has written the needed lengths into nNameLen and nDomainLen, so capacities grow
			// and the call is made once more.
			if (!NativeMethods.LookupAccountSid(null, sid, sbName, ref nNameLen, sbDomain, ref nDomainLen, out eUse))
			{
				nError = Marshal.GetLastWin32Error();
				if (nError == ERROR_INSUFFICIENT_BUFFER)
				{
					sbName.EnsureCapacity((int)nNameLen);
					sbDomain.EnsureCapacity((int)nDomainLen);
					nError = 0;
					if (!NativeMethods.LookupAccountSid(null, sid, sbName, ref nNameLen, sbDomain, ref nDomainLen, out eUse))
						nError = Marshal.GetLastWin32Error();
				}
			}
			// Any other failure, or a failed retry, gives an empty string. An empty domain gives
			// the bare account name.
			if (nError != 0)
				return "";
			if (sbDomain.ToString() == "")
				return sbName.ToString();
			return sbDomain.ToString() + "\\" + sbName.ToString();
		}

		private struct ACCESS_ALLOWED_ACE
		{
			public ACE_HEADER Header;
			public int Mask;
			public int SidStart;
		}

		private struct ACE_HEADER
		{
			public byte AceType;
			public byte AceFlags;
			public short AceSize;
		}
	}
}
