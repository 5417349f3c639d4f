/*
 * Optional driver capability that reports, per SQLItem, whether RowIdent is supported.
 */
using System;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.SQL.Protocols
{
    public interface RowIdentInterface
    {
        Boolean SupportsRowIdent(SQLItem item);
    }
}
