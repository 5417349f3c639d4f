/*
 * Four value types share IColumnDefaultValue, each holding one kind of column default: literal
 * text, expression text, a sequence name with a create flag, or nothing for an unknown kind.
 */
namespace MelsaVel.Source.Windows.Workspace;

public struct ColumnDefaultStringValue(string value) : IColumnDefaultValue
{
    private string stringValue = value;

    public string Value
    {
        // Marking the getter readonly lets it be read from a readonly instance without a defensive
        // struct copy.
        readonly get => stringValue;
        set => stringValue = value;
    }
}

public struct ColumnDefaultExpressionValue(string expression) : IColumnDefaultValue
{
    private string expressionText = expression;

    public string Expression
    {
        readonly get => expressionText;
        set => expressionText = value;
    }
}

public struct ColumnDefaultSequenceValue(string sequence, bool createIfNeeded) : IColumnDefaultValue
{
    private string sequenceName = sequence;
    private bool createSequence = createIfNeeded;

    public string Sequence
    {
        readonly get => sequenceName;
        set => sequenceName = value;
    }

    public bool CreateIfNeeded
    {
        readonly get => createSequence;
        set => createSequence = value;
    }
}

/// <summary>
/// Carries no fields, so every instance is identical to default.
/// </summary>
public struct ColumnDefaultUnknownValue : IColumnDefaultValue
{
}
