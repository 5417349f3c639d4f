namespace MelsaVel.Source.Windows.Metrics.Exporter
{
    /// <summary>
    /// The exporter card's file format; the values follow the order of its format tabs.
    /// </summary>
    public enum MetricsExporterFormat
    {
        CSV,
        SQL,
        JSON,
        EXCEL
    }

    /// <summary>
    /// What an export does when its file name is taken: pick a free name, or replace the file.
    /// </summary>
    public enum MetricsExporterDuplicateAction
    {
        AutoRename,
        Replace
    }
}
