namespace MelsaVel.Source.Tokenizers
{
    /// <summary>
    /// What a tokenizer token stands for: a statement end (Symbol), the text left after the last
    /// statement end (Query), a whole compacted text (String), or anything else such as a query
    /// parameter (Other).
    /// </summary>
    public enum TokenType
    {
        Symbol,
        Query,
        String,
        Other
    }

    /// <summary>
    /// A token of the MelsaVel.Source.Tokenizers tokenizers: its kind, its text and the position the tokenizer was
    /// at when it made it.
    /// </summary>
    public class Token
    {
        public Token(TokenType type, string value, int position)
        {
            Type = type;
            Value = value;
            Position = position;
        }

        public TokenType Type { get; }

        public string Value { get; }

        public int Position { get; }

        public override string ToString()
        {
            return $"{Type}: {Value} @{Position}";
        }
    }
}
