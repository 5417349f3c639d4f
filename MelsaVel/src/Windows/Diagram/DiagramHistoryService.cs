/*
 * Keeps undo and redo stacks of diagram move actions. Push records a new move, Undo pops the
 * latest one and applies its Before positions to the canvas, and Redo reapplies its After
 * positions. Each of Undo and Redo moves the action onto the opposite stack.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramHistoryService
    {
        private readonly Stack<DiagramMoveAction> _undo = new Stack<DiagramMoveAction>();
        private readonly Stack<DiagramMoveAction> _redo = new Stack<DiagramMoveAction>();

        public bool CanUndo => _undo.Count > 0;

        public bool CanRedo => _redo.Count > 0;

        public void Push(DiagramMoveAction action)
        {
            // A move with no recorded before or after positions is dropped, and the redo stack is
            // left untouched.
            if (action.Before.Count == 0 || action.After.Count == 0)
                return;
            _undo.Push(action);
            // Recording a fresh move discards the redo history, so Redo cannot replay a branch
            // that no longer follows.
            _redo.Clear();
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        public void Undo(DiagramFlowCanvas canvas)
        {
            if (_undo.Count == 0)
                return;
            var action = _undo.Pop();
            canvas.ApplyMove(action.Before);
            _redo.Push(action);
        }

        public void Redo(DiagramFlowCanvas canvas)
        {
            if (_redo.Count == 0)
                return;
            var action = _redo.Pop();
            canvas.ApplyMove(action.After);
            _undo.Push(action);
        }
    }
}
