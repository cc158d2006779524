using System.Collections;
using System.Collections.Generic;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.EditingInfo;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// Executing parameter for permission setting report output
	/// </summary>
	public class AuthorityOutputParam : OutputThreadParam
	{
		/// <summary>
		/// Subdirectory hierarchy to store
		/// </summary>
		public int nTreeLevel;

		/// <summary>
		/// Start path
		/// </summary>
		public string strFullPath;

		/// <summary>
		/// Shared folder information
		/// </summary>
		public XSheetInfo xsInfo = new XSheetInfo();

		/// <summary>
		/// Whether a file is output
		/// </summary>
		public bool IscheckBoxOutputFile;

		/// <summary>
		/// Whether access control lists are output
		/// </summary>
		public bool IscheckBoxOutputAutholity;

		/// <summary>
		/// Whether sorting of access control lists is put out
		/// </summary>
		public bool IscheckBoxOutputAutholitySort;

		/// <summary>
		/// Whether user matrix is output
		/// </summary>
		public bool IscheckBoxOutputUserMatrix;

		/// <summary>
		/// Whether the shared folder list is output
		/// </summary>
		public bool IscheckBoxOutputShareFolder;

		/// <summary>
		/// Whether the reverse lookup of the places that refer to this user is output
		/// </summary>
		public bool IscheckBoxOutputReverseLookup;

		/// <summary>
		/// Whether the reverse lookup includes places that refer to this user through inherited authority
		/// </summary>
		public bool IscheckBoxOutputReverseLookupInherited;

		/// <summary>
		/// Whether to exclude the inheritance setting from the output target of reverse lookup
		/// </summary>
		public bool IsOmitInherited;

		/// <summary>
		/// Reverse lookup information
		/// </summary>
		public Dictionary<int, SortedSet<int>> dicReverseLookup;

		/// <summary>
		/// Level to output
		/// </summary>
		public int nKeepLevel = 2;

		/// <summary>
		/// Whether the size of a folder is getting
		/// </summary>
		public bool IscheckBoxOutputSize;

		/// <summary>
		/// Whether a time stamp is acquired
		/// </summary>
		public bool IscheckBoxOutputTimeStamp;

		/// <summary>
		/// Whether the directory tree is output
		/// </summary>
		public bool IscheckBoxOutputTree;

		/// <summary>
		/// Whether a hidden file and a system file are made into an output target
		/// </summary>
		public bool IsIncludeHidden = true;

		/// <summary>
		/// Whether the check of a password is performed
		/// </summary>
		public bool IsCheckPassword;

		/// <summary>
		/// Whether it sorted by the explorer order at display
		/// </summary>
		public bool IsExplorerOrder;

		/// <summary>
		/// File server name
		/// </summary>
		public string strServerName_FileRoot;

		/// <summary>
		/// Hashtable having account with SID
		/// </summary>
		public Hashtable htUserSids;

		/// <summary>
		/// Whether it is certified
		/// </summary>
		public bool LicencePassed;

		/// <summary>
		/// Fixed section of server name
		/// </summary>
		public string strServerName_Fixed;

		/// <summary>
		/// Thread parameter for output of user matrix
		/// </summary>
		public ThreadParamUserList m_ThreadParamUserMatrix;

		/// <summary>
		/// Whether the owner information is displayed
		/// </summary>
		public bool OwnerSettingDisplay;
	}
}
