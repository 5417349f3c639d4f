/*
 * Two tiers; Safe is the zero value, so an unassigned QueryTier reads as Safe.
 */
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public enum QueryTier
    {
        Safe,
        Unsafe
    }
}
