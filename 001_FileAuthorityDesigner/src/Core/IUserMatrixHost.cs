/*
 * Lets UserMatrixSheet reach its caller: the sheet lock, and account lookups that fill a column.
 */
namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// UserMatrixSheet が使う呼出し側の窓口（シートのロックと、列見出しのアカウント照会）
    /// </summary>
    internal interface IUserMatrixHost
    {
        object SheetLock { get; }

        void LookupColumnByCN(string strLDAP_DN_Full, int nColumn);

        void LookupColumnByNTAccount(string strNTAccount_LongName_Fixed, int nColumn, string strServerName_FileRoot);
    }
}
