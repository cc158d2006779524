namespace FileAuthorityDesigner
{
    /// <summary>
    /// アクセス権の種類。値は AccessRule.Mappings（Core.AccessRuleMappingTable.Create）の並び順と同じ
    /// </summary>
    internal enum AccessRuleType
    {
        Generic,
        GenericRead,
        GenericExecute,
        GenericWrite,
        GenericAll,
        FullControl,
        Modify,
        ReadAndExecute,
        Read,
        Write,
        Special,
        ExecuteFile,
        ReadData,
        ReadAttributes,
        ReadExtendedAttributes,
        CreateFiles,
        AppendData,
        WriteAttributes,
        WriteExtendedAttributes,
        DeleteSubdirectoriesAndFiles,
        Delete,
        ReadPermissions,
        ChangePermissions,
        TakeOwnership,
        /// <summary>
        /// Rights outside every standard mask. AccessRule keeps this flag in the same slot as
        /// Special, which the output reads to write the special details.
        /// </summary>
        Original = Special,
    }

    /// <summary>
    /// アクセス権の種類と、その権利値・権限一覧の列番号の対応
    /// </summary>
    internal class AccessRuleMapping
    {
        public readonly AccessRuleType accessRuleType;
        public readonly uint nfileSystemRights;
        public readonly int nAutholityColumnIndex;

        public AccessRuleMapping(AccessRuleType accessRuleType, uint nfileSystemRights, int nAutholityColumnIndex)
        {
            this.accessRuleType = accessRuleType;
            this.nfileSystemRights = nfileSystemRights;
            this.nAutholityColumnIndex = nAutholityColumnIndex;
        }
    }
}
