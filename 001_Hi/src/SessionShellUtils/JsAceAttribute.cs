namespace Hi.SessionShellUtils;

/// <summary>
/// Marks a shell member offered to the script editor's completion, with its snippet and its
/// documentation.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public class JsAceAttribute : Attribute
{
    public JsAceAttribute() { }

    public JsAceAttribute(string snippet)
    {
        Snippet = snippet;
    }

    /// <summary>Completion snippet; null uses the member name.</summary>
    public string Snippet { get; set; }
    /// <summary>Documentation shown with the completion, as HTML.</summary>
    public string DocContentHtml { get; set; }
}
