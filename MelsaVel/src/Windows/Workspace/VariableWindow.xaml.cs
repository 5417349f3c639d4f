/*
 * A row model for a variable list, whose displayed value falls back to a placeholder when the
 * value is empty.
 */
using System.Runtime.CompilerServices;

namespace MelsaVel.Source.Windows.Workspace
{
	public class VariableRow
	{
		public int Count { get; set; }

		public string Name { get; set; } = "";

		public string Value { get; set; } = "";

		public string ValuePlaceholder { get; set; } = "";

		public bool IsReadOnly { get; set; }

		/// <summary>
		/// With Value "" and ValuePlaceholder "default" this returns "default"; with Value "5" it
		/// returns "5".
		/// </summary>
		public string DisplayValue
		{
			get
			{
				if (string.IsNullOrEmpty(Value) && !string.IsNullOrEmpty(ValuePlaceholder))
				{
					return ValuePlaceholder;
				}
				return Value;
			}
		}

		/// <summary>
		/// Read-only rows count as placeholders even when they have a value.
		/// </summary>
		public bool IsPlaceholder => IsReadOnly || (string.IsNullOrEmpty(Value) && !string.IsNullOrEmpty(ValuePlaceholder));
	}
}
