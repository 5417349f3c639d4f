/*
 * Renders each grid cell of a virtual table column as a TableContentCellView built in code. The
 * column keeps a text alignment, a cell action and a leading-icon flag. It copies them into every
 * view it generates, then attaches the view to the owning VirtualTableContent and to the
 * DataGridCell hosting it. UpdateRenderMetadata replaces those settings for views generated after
 * the call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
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
using MelsaVel.Source.Windows.Dialogs;
using MelsaVel.Source.Windows.Workspace.ContentEditCommon;
using Drawing = System.Drawing;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Core.Contracts;
using MelsaVel.Source.Core.Focus;
using MelsaVel.Source.Core.Formatting;
using MelsaVel.Source.Core.Structures.Query;
using MelsaVel.Source.Core.Structures.Workspace;
using MelsaVel.Source.Drivers.AmazonDynamo;
using MelsaVel.Source.Drivers.ClickHouse;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.OracleSQL;
using MelsaVel.Source.Drivers.SQLServer;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Windows.Browser;
using MelsaVel.Source.Windows.Dialogs.AI;
using MelsaVel.Source.Windows.Pages;
using MelsaVel.Source.Windows.Theme;

namespace MelsaVel.Source.Windows.Workspace.Control;

public class VirtualTableContentTextColumn : TBTextColumn {
    /// <summary>
    /// The VirtualTableContent passed to each generated view through AttachContainerContext.
    /// </summary>
    private readonly VirtualTableContent Owner;
    private TextAlignment CellTextAlignment;
    private TableContentCellAction CellAction;
    private bool HasLeadingIcon = false;

    public VirtualTableContentTextColumn(
        VirtualTableContent owner,
        ColumnInterface column,
        string header,
        Style headerStyle,
        Style cellStyle,
        string sortMemberPath,
        TextAlignment cellTextAlignment,
        TableContentCellAction cellAction,
        bool hasLeadingIcon
    ) : base(column, header, headerStyle, cellStyle, sortMemberPath) {
        Owner = owner;
        CellTextAlignment = cellTextAlignment;
        CellAction = cellAction;
        HasLeadingIcon = hasLeadingIcon;
    }

    /// <summary>
    /// Only replaces the stored fields; views generated earlier received copies when they were
    /// created and are not touched here.
    /// </summary>
    public void UpdateRenderMetadata(
        TextAlignment cellTextAlignment,
        TableContentCellAction cellAction,
        bool hasLeadingIcon
    ) {
        CellTextAlignment = cellTextAlignment;
        CellAction = cellAction;
        HasLeadingIcon = hasLeadingIcon;
    }

    /// <summary>
    /// Called by the DataGrid when it needs a display element for a cell; the view is configured
    /// from the current field values before it is linked to the owner and the cell.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) {
        var view = new TableContentCellView {
            Column = Column,
            CellTextAlignment = CellTextAlignment,
            CellAction = CellAction,
            HasLeadingIcon = HasLeadingIcon,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // This runs after the properties are set, so the view already has its column and render
        // settings when it is connected to the owner and the cell.
        view.AttachContainerContext(Owner, cell);
        return view;
    }
}
