/*
 * A DataGrid template column that also holds the ColumnInterface it was built for, so the column
 * descriptor can be read back from the grid column.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Core;
using MelsaVel.Source.Core.AI;
using MelsaVel.Source.Core.Misc;
using MelsaVel.Source.Core.Resource;
using MelsaVel.Source.Core.Exporting;
using MelsaVel.Source.Core.Misc.DeviceMachine;
using MelsaVel.Source.Drivers.GoogleBigQuery;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Enum;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Models;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Windows.Dialogs;
using MelsaVel.Source.Windows.DialogsUtils;
using MelsaVel.Source.Windows.Workspace.ContentEditCommon;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Core.Contracts;
using MelsaVel.Source.Core.Formatting;
using MelsaVel.Source.Core.Structures.Query;
using MelsaVel.Source.Core.Structures.TableKinds;
using MelsaVel.Source.Core.Structures.Workspace;
using MelsaVel.Source.Drivers.AmazonDynamo;
using MelsaVel.Source.Drivers.ClickHouse;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.OracleSQL;
using MelsaVel.Source.Drivers.SQLServer;
using MelsaVel.Source.Resource;
using MelsaVel.Source.Windows.Dialogs.QuickFilter;
using MelsaVel.Source.Windows.Browser;
using MelsaVel.Source.Windows.Dialogs.AI;
using MelsaVel.Source.Windows.Pages;
using MelsaVel.Source.Windows.Theme;
using MelsaVel.Source.Windows.Workspace.ContentDistinctValues;
using MelsaVel.Source.Windows.Workspace.ContentTabularEdit;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// On its own this class sets no CellTemplate; it carries only the header, the styles, the sort
/// path and the descriptor, and subclasses such as VirtualTableContentTextColumn supply the cell
/// elements.
/// </summary>
public class TBTextColumn : DataGridTemplateColumn {

    /// <summary>
    /// A public field set once in the constructor; it is not a dependency property, so assigning it
    /// later raises no notification and rebuilds no cells.
    /// </summary>
    public ColumnInterface Column;

    /// <summary>
    /// Copies the arguments into the inherited DataGridColumn properties; sortMemberPath is the
    /// property path the grid sorts by when the user sorts this column.
    /// </summary>
    public TBTextColumn(ColumnInterface column, string header, Style headerStyle, Style cellStyle, string sortMemberPath) {
        Column = column;
        Header = header;
        HeaderStyle = headerStyle;
        CellStyle = cellStyle;
        SortMemberPath = sortMemberPath;
    }

}
