namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A variable found in a query's text: its name, the value to put in its place, and where it
    /// stands (Start and Length in characters).
    /// </summary>
    public class SQLVariable
    {
        public SQLVariable(string name, string value, int start, int length)
        {
            Name = name;
            Value = value;
            Start = start;
            Length = length;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
    }
}
