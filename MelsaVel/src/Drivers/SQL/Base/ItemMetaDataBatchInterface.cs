/*
 * Builds metadata statements for an item, and the checks variant also takes a callback that
 * accepts a check list.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Base;

public interface ItemMetaDataBatchInterface
{
    List<ItemMetaDataStatement> ItemMetaDataStatements(SQLItem item);
    List<ItemMetaDataStatement> TableChecksStatements(SQLItem item, Action<List<SQLCheck>> loaded);
}
