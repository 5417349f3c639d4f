namespace MelsaVel.Source.Service
{
    /// <summary>
    /// A span of the query editor's text: the current statement, a word, a bracket or a selection,
    /// as an offset and a length.
    /// </summary>
    public class TPEditorRange
    {
        public int Start;
        public int Length;

        public TPEditorRange(int start, int length)
        {
            Start = start;
            Length = length;
        }
    }
}
