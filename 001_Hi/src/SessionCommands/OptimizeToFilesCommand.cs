/*
 * Wraps an optimize-to-files step as a session command that can be rebuilt from XML and written
 * back to it. Reg adds a generator to an XFactory that calls the XML constructor. MakeXmlSource
 * writes the template under the same child element that the constructor reads. Run hands the
 * template unchanged to the session shell.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands;

[DisplayName("Optimize To Files")]
[CultureText("zh-Hant", "優化NC至檔案")]
[CultureText("zh-Hans", "优化NC至文件")]
[CultureText("vi", "Tối ưu hóa và ghi ra tệp")]
[CultureText("ja", "最適化してファイルに出力")]
public class OptimizeToFilesCommand : ISessionCommand, IMakeXmlSource
{
    /// <summary>
    /// A null factory falls back to XFactory.Default. TryAdd leaves any generator already
    /// registered under XName in place, and the generator passes on only the source element and the
    /// base directory.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, 
            (c, d, e, f, g) => new OptimizeToFilesCommand(c, d));
    }

    public static string XName => new string(
        ['a', 'p', 't', 'i', 'm', 'i', 'z', 'e', 'T', 'o', 'F', 'i', 'l', 'e', 's', 'C', 'o', 'm', 'm', 'a', 'n', 'd']);

    string _relFileTemplate = new string(
        ['[', 'D', 'r', 'i', 'v', 'e', 'T', 'e', 'x', 't', ']', '\\', 'N', 'C', '\\', '[', 'N', 'c', 'N', 'a', 'm', 'e', ']', '[', 'T', 'i', 'm', 'e', 'S', 't', 'a', 'm', 'p', ']', '.', 'n', 'c']);

    [CommandField(
        Label = "Optimization File Template",
        Path = CommandPathKind.OutputFile,
        Tokens = ["[NcName]"])]
    [CultureText("zh-Hant", "優化檔案範本", Key = "Optimization File Template")]
    [CultureText("zh-Hans", "优化文件模板", Key = "Optimization File Template")]
    [CultureText("vi", "Mẫu tên tệp tối ưu hóa", Key = "Optimization File Template")]
    [CultureText("ja", "最適化ファイルのテンプレート", Key = "Optimization File Template")]
    public string RelFileTemplate { get => _relFileTemplate; set => _relFileTemplate = value; }

    public OptimizeToFilesCommand(XElement src, string baseDirectory)
    {
        // If the child is missing, the default template stays; if it is present but empty, the
        // template becomes an empty string.
        if (src.Element("RelFilePath") is { } relFilePath)
            RelFileTemplate = relFilePath.Value;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName, new XElement("RelFilePath", RelFileTemplate));

    public OptimizeToFilesCommand() { }

    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        // Nothing runs until the caller enumerates this sequence and invokes the action, which
        // reads RelFileTemplate at that moment.
        yield return () =>
        {
            sessionShell.OptimizeToFiles(RelFileTemplate);
        };
    }
}
