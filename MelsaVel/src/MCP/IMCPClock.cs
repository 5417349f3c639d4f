/*
 * Time source seam: reads the current DateTime and sleeps for a TimeSpan, cancellable through an
 * optional token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    public interface IMCPClock
    {
        DateTime Now();
        Task Sleep(TimeSpan duration, CancellationToken cancellationToken = default);
    }
}
