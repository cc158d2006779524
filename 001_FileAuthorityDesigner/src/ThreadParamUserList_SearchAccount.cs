/*
 * Parameters and per-row conversion for an account search thread. Each Convert method loads an
 * account from a different source into m_cad_NTAccountProperty, either by replacing the object or
 * by filling the existing one. It then rebuilds lvData, the six-string ListView row, but only in
 * ListView mode.
 */
using System.DirectoryServices;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner;

/// <summary>
/// アカウントを検索する ThreadParam class。
/// </summary>
public class ThreadParamUserList_SearchAccount : ThreadParamUserList
{
    public bool IscheckBoxGroup;
    public bool IscheckBoxUser;
    public bool IscheckBoxOther;
    public bool IscheckBoxWellKnown;
    public UserListMode userListMode;
    public int nMaxRow;
    // object sid Search Condition
    public string strNTAccount_samAccountName;
    public string strFilterOU;
    public bool blSearch_Option;

    // 検索種別
    public TypeUserListSearchType typeUserListSearchType;
    public int RefreshCounter;

    /// <summary>
    /// True once the sheet's row count reaches nMaxRow; with nMaxRow 500 it turns true at 500 rows,
    /// not 501.
    /// </summary>
    public bool IsMaxRowOver
    {
        get
        {
            if (xsInfo.IDX_RowCount >= nMaxRow)
            {
                return true;
            }
            return false;
        }
    }

    internal void ConvertCadD_NTAccountProperty(AccountProperty cad_NTAccountProperty)
    {
        // Replaces the held property object, whereas the other Convert methods fill the existing
        // one.
        m_cad_NTAccountProperty = cad_NTAccountProperty;
        Convertlvdata();
    }

    public void ConvertCadD_NTAccountPropertyAD(SearchResult searchResult)
    {
        m_cad_NTAccountProperty.SetAD(searchResult);
        Convertlvdata();
    }

    public void ConvertCadD_NTAccountPropertyNT(DirectoryEntry directoryEntry)
    {
        string strServerName = this.strServerName_Fixed;
        m_cad_NTAccountProperty.SetNT(directoryEntry, strServerName);
        Convertlvdata();
    }

    public void ConvertCadD_NTAccountPropertyWellKnown(
        string strNTAccount_Prifix,
        string strNTAccount_samAccountName
    )
    {
        m_cad_NTAccountProperty.SetWellKnown(
            strNTAccount_Prifix,
            strNTAccount_samAccountName
        );
        Convertlvdata();
    }

    /// <summary>
    /// Slots: 0 account name, 1 prefix, 2 group or user name, 3 full name, 4 description, 5 path.
    /// </summary>
    public string[] lvData = new string[6];

    // ListView 表示用の行データを作る
    private void Convertlvdata()
    {
        if (userListMode == UserListMode.ListView)
        {
            // SamAccountNameをlvdataに転入する
            lvData[0] = m_cad_NTAccountProperty.SamAccountName;
            // Prefixをlvdataに転入する
            lvData[1] = m_cad_NTAccountProperty.Prefix;
            // GroupOrUserNameをlvdataに転入する
            lvData[2] = m_cad_NTAccountProperty.GroupOrUserName;
            // FullNameをlvdataに転入する
            lvData[3] = m_cad_NTAccountProperty.FullName;
            // Slots 4 and 5 are written only when their switches are on, so otherwise they keep
            // the values from an earlier call on this instance.
            if (IsDiplayDetail)
            {
                // Descriptionをlvdataに転入する
                lvData[4] = m_cad_NTAccountProperty.Description;
            }
            if (IsDiplayPath)
            {
                // Pathをlvdataに転入する
                lvData[5] = m_cad_NTAccountProperty.Path;
            }
        }
    }
}
