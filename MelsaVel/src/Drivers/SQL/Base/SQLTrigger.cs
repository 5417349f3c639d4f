/*
 * Holds a trigger's current name, statement, event, timing and creation text next to pending
 * edited copies and insert/delete flags. Edited values stay null until set. IsModified reports a
 * pending change when deletion is flagged or any edited value is non-null, and DiscardChanges
 * clears the delete flag and the edited values.
 */
#region


#endregion

namespace MelsaVel.Source.Drivers.SQL.Base
{
    public class SQLTrigger
    {
        public string Name { get; set; }
        public string Statement { get; set; }
        public string Event { get; set; }
        public string Timing { get; set; }
        public string Created { get; set; }

        public bool WillDelete { get; set; }
        public bool WillInsert { get; set; }

        /// <summary>
        /// Null means the field has no pending edit; IsModified counts any non-null value,
        /// including an empty string, as a change.
        /// </summary>
        public string EditedName { get; set; }
        public string EditedStatement { get; set; }
        public string EditedEvent { get; set; }
        public string EditedTiming { get; set; }
        public string EditedCreated { get; set; }

        /// <summary>
        /// The statement comes last in the parameter list even though it is the second property
        /// assigned.
        /// </summary>
        public SQLTrigger(string name, string ev, string timing, string created, string statement)
        {
            Name = name;
            Statement = statement;
            Event = ev;
            Timing = timing;
            Created = created;
        }

        public void DiscardChanges()
        {
            WillDelete = false;
            EditedName = null;
            EditedStatement = null;
            EditedEvent = null;
            EditedTiming = null;
            EditedCreated = null;
        }

        public bool IsModified()
        {
            return WillDelete ||
                   EditedName != null ||
                   EditedEvent != null ||
                   EditedStatement != null ||
                   EditedTiming != null ||
                   EditedCreated != null;
        }
    }
}
