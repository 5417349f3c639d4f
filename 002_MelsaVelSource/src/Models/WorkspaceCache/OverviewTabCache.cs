namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>The overview tab of the schema picked in the item list.</summary>
    public class OverviewTabCache : WorkspaceTabCache
    {
        public override string Type => "overview";
    }
}
