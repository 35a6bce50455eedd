/*
 * Shows the XML that a target object produces through IMakeXmlSource, lets the user edit it, and
 * rebuilds the object from the edited text. Setting TargetObject runs the change callback, which
 * regenerates the text and keeps a copy for Cancel to restore. Apply parses the text, calls the
 * generic XFactory.Gen through reflection with the target's runtime type in Reset mode, replaces
 * TargetObject with the result and raises ObjectChanged. Because replacing TargetObject runs the
 * callback again, the text box is refreshed from the new object after a successful apply.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace RalroTra_2025_win_desktop.Common;

/// <summary>
/// XML editor panel for viewing and editing object XML source
/// </summary>
public partial class XmlEditorPanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Target object to display XML for
    /// </summary>
    public static readonly DependencyProperty TargetObjectProperty =
        DependencyProperty.Register(nameof(TargetObject), typeof(object), typeof(XmlEditorPanel),
            new PropertyMetadata(null, OnTargetObjectChanged));

    /// <summary>
    /// Base directory for XML operations
    /// </summary>
    public static readonly DependencyProperty BaseDirectoryProperty =
        DependencyProperty.Register(nameof(BaseDirectory), typeof(string), typeof(XmlEditorPanel),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Relative file path for XML operations
    /// </summary>
    public static readonly DependencyProperty RelFileProperty =
        DependencyProperty.Register(nameof(RelFile), typeof(string), typeof(XmlEditorPanel),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Last XML that was shown or applied. Cancel writes it back into the text box.
    /// </summary>
    private string? _originalXml;

    public object? TargetObject
    {
        get => GetValue(TargetObjectProperty);
        set => SetValue(TargetObjectProperty, value);
    }

    public string BaseDirectory
    {
        get => (string)GetValue(BaseDirectoryProperty);
        set => SetValue(BaseDirectoryProperty, value);
    }

    public string RelFile
    {
        get => (string)GetValue(RelFileProperty);
        set => SetValue(RelFileProperty, value);
    }

    /// <summary>
    /// Event raised when object is changed from XML
    /// </summary>
    public event Action<object>? ObjectChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public XmlEditorPanel()
    {
        InitializeComponent();
    }

    private static void OnTargetObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is XmlEditorPanel panel)
        {
            panel.UpdateXmlDisplay();
        }
    }

    private void UpdateXmlDisplay()
    {
        // A null target also takes the else branch and gets the explanatory text.
        if (TargetObject is IMakeXmlSource source)
        {
            try
            {
                // Generate XML using the IMakeXmlSource interface
                var xml = source.MakeXmlSource(BaseDirectory, RelFile, false);
                // A null result from MakeXmlSource is shown as empty text.
                _originalXml = xml?.ToString() ?? string.Empty;
                XmlTextBox.Text = _originalXml;
            }
            catch (Exception ex)
            {
                // _originalXml keeps its earlier value here, so Cancel restores the last good XML
                // rather than this error text.
                XmlTextBox.Text = $"Error getting XML: {ex.Message}";
            }
        }
        else
        {
            XmlTextBox.Text = "Object does not implement IMakeXmlSource";
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        XmlTextBox.Text = _originalXml;
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var xmlText = XmlTextBox.Text;
            
            // Validate and parse XML
            System.Xml.Linq.XElement parsedXml;
            try
            {
                // Only a well-formed single root element gets past this point. The parsed element
                // is what Gen receives.
                parsedXml = System.Xml.Linq.XElement.Parse(xmlText);
            }
            catch (Exception ex)
            {
                MessageKit.AddMessage($"Invalid XML: {ex.Message}");
                return;
            }

            var tempFile = Path.GetTempFileName();
            File.WriteAllText(tempFile, xmlText);

            try
            {
                var targetType = TargetObject?.GetType();
                if (targetType == null)
                {
                    MessageKit.AddMessage("Cannot determine target type");
                    return;
                }

                // Use XFactory to generate new object
                var genMethod = typeof(Hi.Common.XmlUtils.XFactory).GetMethod("Gen", new[] 
                { 
                    typeof(string), 
                    typeof(System.Xml.Linq.XElement), 
                    typeof(Hi.Common.XmlUtils.GenMode), 
                    typeof(object[]) 
                });
                
                // Gen is generic in the object type, so the target's runtime type is bound here at
                // run time. If no overload matches the four parameter types, genMethod is null and
                // this call throws, which the outer catch reports.
                var genericMethod = genMethod!.MakeGenericMethod(targetType);
                var newObject = genericMethod.Invoke(null, new object[] 
                { 
                    BaseDirectory, 
                    parsedXml, 
                    Hi.Common.XmlUtils.GenMode.Reset,
                    new object[0]
                });

                // A null result leaves the target and the text unchanged and shows no message.
                if (newObject != null)
                {
                    TargetObject = newObject;
                    // This runs after the display callback from the line above has stored the
                    // regenerated XML. Cancel therefore restores the text as the user typed it,
                    // while the box shows the regenerated XML.
                    _originalXml = xmlText;
                    ObjectChanged?.Invoke(newObject);
                    MessageKit.AddMessage("XML applied successfully");
                }
            }
            finally
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside Gen arrive here wrapped by the reflection call, along with
            // other failures in this handler except invalid XML. They are shown with this panel as
            // context.
            ExceptionUtil.ShowException(ex, this);
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
