/*
 * Exposes the read-only batch messages and whether a result ends its batch.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Interfaces;

public interface BatchMessageQueryResultInterface
{
    IReadOnlyList<BatchMessageEntry> BatchMessages { get; }

    bool IsLastOfBatch { get; }
}
