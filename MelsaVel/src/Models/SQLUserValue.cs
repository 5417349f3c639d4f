using System.Collections.Generic;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// One setting of a database user: the value on the server beside the value being edited.
    /// </summary>
    public class SQLUserValue<T>
    {
        public SQLUserValue(T value)
        {
            Value = value;
            EditedValue = value;
        }

        public T Value { get; set; }
        public T EditedValue { get; set; }

        public bool IsModified()
        {
            return !EqualityComparer<T>.Default.Equals(Value, EditedValue);
        }

        /// <summary>
        /// Takes the server's value; an edit already made is kept, otherwise the edited value
        /// follows.
        /// </summary>
        public void Load(T value)
        {
            if (!IsModified())
            {
                EditedValue = value;
            }
            Value = value;
        }
    }
}
