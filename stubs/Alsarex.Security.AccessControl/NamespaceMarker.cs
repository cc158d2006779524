// Stand-in for the outside library Alsarex.Security.AccessControl (not available). The program only
// imports the namespace and calls nothing from it; a namespace exists in an assembly only through a
// type, so this file holds one empty internal type.
namespace Alsarex.Security.AccessControl
{
    internal static class NamespaceMarker
    {
    }
}
