/*
 * Per-thread parameters for building the user list: the SID table, display switches, fixed server
 * and account names, the target sheet info, and an account property object that the thread fills
 * itself.
 */
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner;

public class ThreadParamUserList : OutputThreadParam
{
    public System.Collections.Hashtable htUserSids;
    public bool IsDiplayDetail;
    public bool IsDiplayPath;
    public bool IsBoxUserMatrix;
    public bool IsContainComputer;
    public bool LicencePassed;
    public string strNTAccount_LongName_Fixed;
    public string strServerName_Fixed;
    public XSheetInfo xsInfo = new XSheetInfo();
    #region Property acquisition in the thread. The parent thread should never be referenced.
    internal AccountProperty m_cad_NTAccountProperty = new AccountProperty();
    #endregion
}
