/*
 * Describes what a context menu was opened on: a whole object, or a column of one. The shared
 * Object instance is the default for every menu request.
 */
namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramObjectContext
    {
        /// <summary>
        /// Single shared instance for the whole-object case; because Kind and Column have setters,
        /// changes to it are seen by every request that uses the default.
        /// </summary>
        public static DiagramObjectContext Object { get; } = new DiagramObjectContext { Kind = DiagramObjectContextKind.Object };

        public DiagramObjectContextKind Kind { get; set; }
        public DiagramColumnModel Column { get; set; }
    }

    public sealed class DiagramObjectContextMenuRequest
    {
        public DiagramObjectContext Context { get; set; } = DiagramObjectContext.Object;

        public DiagramCanvasItem Item { get; set; }
    }
}
