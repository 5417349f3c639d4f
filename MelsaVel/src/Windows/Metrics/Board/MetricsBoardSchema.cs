namespace MelsaVel.Source.Windows.Metrics.Board;

/// Whether a field may be omitted by an item.
public enum MetricsFieldKind
{
	Required,
	Optional,
	Managed,
	State,
	Cached
}

/// One persisted JSON clause and its initial value.
public sealed class MetricsField
{
	/// <summary>
	/// Values is null unless given; agentWritable defaults to true.
	/// </summary>
	public MetricsField(string key, MetricsFieldKind kind, string type, object defaultValue, string summary, object[] values = null, bool agentWritable = true)
	{
		Key = key;
		Kind = kind;
		Type = type;
		DefaultValue = defaultValue;
		Summary = summary;
		Values = values;
		AgentWritable = agentWritable;
	}

	public string Key { get; }
	public MetricsFieldKind Kind { get; }
	public string Type { get; }
	public object DefaultValue { get; }
	public string Summary { get; }
	public object[] Values { get; }
	public bool AgentWritable { get; }
	// Agent guidance documents only writable required or optional clauses.
	public bool IsAgentField => AgentWritable && (Kind == MetricsFieldKind.Required || Kind == MetricsFieldKind.Optional);
}

/// One item type's summary and size envelope.
public sealed class MetricsTypeInfo
{
	/// <summary>
	/// Size, MinSize and MaxHeight are stored as given, with no check that MinSize stays within
	/// Size or MaxHeight.
	/// </summary>
	public MetricsTypeInfo(string summary, (int Width, int Height) size, (int Width, int Height) minSize, int maxHeight, bool startsArrows)
	{
		Summary = summary;
		Size = size;
		MinSize = minSize;
		MaxHeight = maxHeight;
		StartsArrows = startsArrows;
	}

	public string Summary { get; }
	public (int Width, int Height) Size { get; }
	public (int Width, int Height) MinSize { get; }
	public int MaxHeight { get; }
	public bool StartsArrows { get; }
}
