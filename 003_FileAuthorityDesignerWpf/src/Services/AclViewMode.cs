namespace FileAuthorityDesigner.Wpf.Services;

// The three ways the prompt shows the permission list. List is the plain
// list and the default, CheckBoxes shows check boxes, Explorer is laid out
// like a native object properties page.
internal enum AclViewMode
{
    /// <summary>
    /// First member, so a zero or default value means List.
    /// </summary>
    List,
    CheckBoxes,
    Explorer,
}
