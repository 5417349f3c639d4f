/*
 * Records object positions keyed by object id before and after a move, so the move can be reverted
 * or reapplied.
 */
using System.Collections.Generic;
using System.Windows;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramMoveAction
    {
        public Dictionary<string, Point> Before { get; set; } = new Dictionary<string, Point>();
        public Dictionary<string, Point> After { get; set; } = new Dictionary<string, Point>();
    }
}
