/*
 * Holds the outcome of loading a diagram: the object and relation models built, plus any error
 * messages collected on the way.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramLoadResult
    {
        public List<DiagramObjectModel> Objects { get; set; } = new List<DiagramObjectModel>();
        public List<DiagramRelationModel> Relations { get; set; } = new List<DiagramRelationModel>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
