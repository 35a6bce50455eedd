// Stand-in for ICSharpCode.AvalonEdit.Highlighting (definitions by name, the XAML converter from a
// name such as "XML"); definitions carry their name only.
using System.ComponentModel;
using System.Globalization;

namespace ICSharpCode.AvalonEdit.Highlighting
{
	[TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
	public interface IHighlightingDefinition
	{
		string Name { get; }
	}

	public class HighlightingManager
	{
		public static HighlightingManager Instance { get; } = new HighlightingManager();

		readonly Dictionary<string, IHighlightingDefinition> definitions = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Any name gets a definition here; AvalonEdit gives null for a name not registered.
		/// </summary>
		public IHighlightingDefinition GetDefinition(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			lock (definitions)
			{
				if (!definitions.TryGetValue(name, out var definition))
					definitions[name] = definition = new NamedDefinition(name);
				return definition;
			}
		}

		sealed class NamedDefinition(string name) : IHighlightingDefinition
		{
			public string Name { get; } = name;
		}
	}

	public class HighlightingDefinitionTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
			sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
			value is string name ? HighlightingManager.Instance.GetDefinition(name) : base.ConvertFrom(context, culture, value);
	}
}
