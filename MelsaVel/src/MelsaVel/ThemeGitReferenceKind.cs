/*
 * Lists three Git reference kinds for themes, with DefaultBranch as the default value 0.
 */
namespace MelsaVel
{
    internal enum ThemeGitReferenceKind
    {
        DefaultBranch,
        Branch,
        Tag
    }
}
