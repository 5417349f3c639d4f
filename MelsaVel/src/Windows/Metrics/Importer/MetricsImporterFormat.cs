namespace MelsaVel.Source.Windows.Metrics.Importer
{
    /// <summary>
    /// The importer card's file format; the values follow the order of its format tabs.
    /// </summary>
    public enum MetricsImporterFormat
    {
        CSV,
        SQL,
        JSON
    }
}
