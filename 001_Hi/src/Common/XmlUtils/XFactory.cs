using System.Collections.Concurrent;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.PathUtils;

namespace Hi.Common.XmlUtils;

/// <summary>Builds an object from its XML element.</summary>
public delegate object XGenerator(
    XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] res);

/// <summary>Tells a generated object which file it came from.</summary>
public delegate void SetFileDelegate(object target, string baseDirectory, string relFile);

/// <summary>How an object is generated from a file.</summary>
public enum GenMode
{
    Default,
    /// <summary>Generate only if the file exists; otherwise give null.</summary>
    GenIf,
    MethodCreate,
    FileNameIsResource,
    Reset,
}

/// <summary>
/// Builds objects from XML by the element name, through the generators that types register
/// (usually in a static <c>Reg</c> method).
/// </summary>
public class XFactory
{
    public static XFactory Default { get; } = new();

    /// <summary>Generators by element name.</summary>
    public ConcurrentDictionary<string, XGenerator> Generators { get; } = new();

    /// <summary>
    /// Builds the object that <paramref name="src"/> names. An element no generator knows, or one
    /// that gives no <typeparamref name="T"/>, gives default; with <paramref name="reportUnknown"/>
    /// it is also reported to <paramref name="progress"/> as a configuration warning.
    /// </summary>
    public T Generate<T>(XElement src, string baseDirectory, string relFile,
        IProgress<IMessage> progress, bool reportUnknown, object[] res)
    {
        if (src == null)
            return default;
        if (Generators.TryGetValue(src.Name.LocalName, out var generator) &&
            generator(src, baseDirectory, relFile, progress, res ?? []) is T obj)
            return obj;
        if (reportUnknown)
            progress.ConfigurationWarningFmt(src.Name.LocalName,
                $"No {typeof(T).Name} can be built from the element <{src.Name.LocalName}>.");
        return default;
    }

    public static T Gen<T>(XElement src, string baseDirectory, IProgress<IMessage> progress = null,
        bool reportUnknown = false, object[] res = null)
        => Default.Generate<T>(src, baseDirectory, null, progress, reportUnknown, res);

    public static T Gen<T>(XElement src, string baseDirectory, SetFileDelegate setFile, GenMode mode, object[] res)
    {
        var obj = Default.Generate<T>(src, baseDirectory, null, null, false, res);
        if (obj != null)
            setFile?.Invoke(obj, baseDirectory, null);
        return obj;
    }

    /// <summary>Builds the object from the first child element of <paramref name="src"/>.</summary>
    public static T GenByChild<T>(XElement src, string baseDirectory, IProgress<IMessage> progress = null,
        bool reportUnknown = false, object[] res = null)
        => Gen<T>(src?.Elements().FirstOrDefault(), baseDirectory, progress, reportUnknown, res);

    /// <summary>Builds the object from the root element of the file.</summary>
    public static T GenByFile<T>(string baseDirectory, string relFile, GenMode mode = GenMode.Default,
        object[] res = null)
    {
        var path = PathUtil.Combine(baseDirectory, relFile);
        if (mode == GenMode.GenIf && !File.Exists(path))
            return default;
        var root = XDocument.Load(path).Root;
        return Default.Generate<T>(root, baseDirectory, relFile, null, false, res);
    }
}
