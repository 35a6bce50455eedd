// Stand-in for ICSharpCode.AvalonEdit.TextEditor: a multi-line TextBox with the editor's line-number
// and highlighting settings kept as plain properties (no gutter, no colouring).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
	/// <summary>
	/// Derives from TextBox here; AvalonEdit's TextEditor is a Control, so TextBox-only members
	/// exist only in this stub.
	/// </summary>
	public class TextEditor : TextBox
	{
		public static readonly DependencyProperty ShowLineNumbersProperty =
			DependencyProperty.Register(nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new PropertyMetadata(false));

		public static readonly DependencyProperty SyntaxHighlightingProperty =
			DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));

		public TextEditor()
		{
			AcceptsReturn = true;
			AcceptsTab = true;
			TextWrapping = TextWrapping.NoWrap;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		}

		public bool ShowLineNumbers
		{
			get => (bool)GetValue(ShowLineNumbersProperty);
			set => SetValue(ShowLineNumbersProperty, value);
		}

		public IHighlightingDefinition SyntaxHighlighting
		{
			get => (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty);
			set => SetValue(SyntaxHighlightingProperty, value);
		}
	}
}
