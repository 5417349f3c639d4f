namespace MelsaVel.Source.Windows.Metrics.Models
{
    /// <summary>
    /// When an input or dropdown card hands its value on: on Enter, when editing ends, or on an
    /// event from another card. The numbers are the saved "submit_type" and the combo box tags.
    /// </summary>
    public enum MetricsSubmitType
    {
        Enter = 0,
        EndEditing = 1,
        Event = 2
    }
}
