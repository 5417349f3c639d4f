namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The formats of the export window, in the order of its format combo.
    /// </summary>
    public enum ExportType
    {
        CSV,
        JSON,
        SQL,
        EXCEL
    }
}
