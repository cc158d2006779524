// Namespaces that files import and nothing is declared in yet (FADConVal.cs: .Sec;
// Core/AuthorityData.cs: .Security); declared here so the imports resolve.
namespace FileAuthorityDesigner.Sec
{
}

namespace FileAuthorityDesigner.Security
{
}
