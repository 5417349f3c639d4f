/*
 * Gives an object a Guid connection identity that callers can only read.
 */
using System;

namespace MelsaVel.Source.MCP
{
    public interface IConnectionIdentifiable
    {
        Guid ConnectionId { get; }
    }
}
