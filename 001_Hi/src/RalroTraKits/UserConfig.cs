/*
 * Holds per-user settings and converts them to and from an XML element named "User". Reg adds a
 * generator to an XFactory so that such elements are built through the XElement constructor, and
 * MakeXmlSource writes the same child names back. Settings missing from the XML keep their
 * property defaults. GraphicCacheMb is not stored in the object but forwarded to the static
 * CubeTree.DispCacheMb, so loading a config changes that shared value for the whole process.
 */
using Hi.Common;
using Hi.Cbtr;
using Hi.Common.XmlUtils;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using System.Xml.Linq;

namespace Hi.RalroTraKits;

public class UserConfig
  : IMakeXmlSource
{
  /// <summary>
  /// TryAdd leaves any generator already registered under "User" in place, so a second call does
  /// not replace it. A null factory means XFactory.Default.
  /// </summary>
  static public void Reg(
    XFactory? factory = default
    )
  {
    (factory ?? XFactory.Default)
      .Generators.TryAdd(XName, Generate);

    // Only src and baseUri are used; the other factory arguments are ignored.
    object? Generate(
      XElement src, string baseUri, string relFile, IProgress<Hi.Common.Messages.IMessage> progress, object[] options
      )
    {
      return new UserConfig(src, baseUri);
    }
  }

  static public string XName =>
    "User";

  public UserConfig()
  {
  }

  /// <summary>
  /// A null src returns at once and keeps every default. Each setting is read only when its child
  /// element exists. Boolean and numeric texts go through XmlConvert, which accepts invariant forms
  /// such as "true", "1" or "12.5" and throws on other text.
  /// </summary>
  public UserConfig(XElement? src, string baseDirectory)
  {
    if (src == default)
      return;

    var ez
    = src.Element("ShowPhysicsOptions")?.Value;
    if (ez != null)
      ez.SelfInvoke(x => ShowPhysicsOptions = System.Xml.XmlConvert.ToBoolean(x));

    var ey
    = src.Element("LanguageCode")?.Value;
    if (ey != null)
      ey.SelfInvoke(x => LanguageCode = x);

    var e
    = src.Element("EnableFullControl")?.Value;
    if (e != null)
      e.SelfInvoke(x => EnableFullControl = System.Xml.XmlConvert.ToBoolean(x));

    var ex
    = src.Element("GraphicCacheLowerLimitMb")?.Value;
    if (ex != null)
      ex.SelfInvoke(x => GraphicCacheLowerLimitMb = System.Xml.XmlConvert.ToDouble(x));

    var ew
    = src.Element("GraphicCacheUpperLimitMb")?.Value;
    if (ew != null)
      ew.SelfInvoke(x => GraphicCacheUpperLimitMb = System.Xml.XmlConvert.ToDouble(x));

    var ev
    = src.Element("GraphicCacheMb")?.Value;
    if (ev != null)
      ev.SelfInvoke(x => GraphicCacheMb = System.Xml.XmlConvert.ToInt64(x));

    // A present but empty list element gives an empty list and drops the defaults; an absent
    // element keeps them. The order of the child elements is kept.
    var es
    = src.Element("DisplayedStepPresentKeyList");
    if (es != null)
      es.SelfInvoke(x => DisplayedStepPresentKeyList = x.Elements("DisplayedStepPresentKey").Select(x => x.Value ?? "").ToList());

    var fixtureElement
    = src.Element("FixtureSetupDisplayeeConfig");
    if (fixtureElement != null)
      fixtureElement.SelfInvoke(x => FixtureSetupDisplayeeConfig = new(x));

    var workpieceElement
    = src.Element("EquipmentWorkpieceSetupDisplayeeConfig");
    if (workpieceElement != null)
      workpieceElement.SelfInvoke(x => EquipmentWorkpieceSetupDisplayeeConfig = new(x));

    var playerDivElement
    = src.Element("PlayerDivConfig");
    if (playerDivElement != null)
      playerDivElement.SelfInvoke(x => PlayerDivConfig = new(x));
  }

  public XElement MakeXmlSource(
    string baseDirectory, string relFile, bool exhibitionOnly
    )
  {
    // XElement writes bool, double and long content in XmlConvert form, so the output reads back
    // through the constructor whatever the current culture.
    return new(XName
      , new XElement("ShowPhysicsOptions", ShowPhysicsOptions)
      , new XElement("LanguageCode", LanguageCode)
      , new XElement("EnableFullControl", EnableFullControl)
      , new XElement("GraphicCacheLowerLimitMb", GraphicCacheLowerLimitMb)
      , new XElement("GraphicCacheUpperLimitMb", GraphicCacheUpperLimitMb)
      , new XElement("GraphicCacheMb", GraphicCacheMb)
      , new XElement("DisplayedStepPresentKeyList",
          DisplayedStepPresentKeyList.Select(x => new XElement("DisplayedStepPresentKey", x))
        )
      , new XElement("FixtureSetupDisplayeeConfig", FixtureSetupDisplayeeConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))
      , new XElement("EquipmentWorkpieceSetupDisplayeeConfig", EquipmentWorkpieceSetupDisplayeeConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))
      , PlayerDivConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)
      );
  }

  public bool ShowPhysicsOptions { get; set; }

  public string LanguageCode { get; set; } = "ja";

  public bool EnableFullControl { get; set; }

  public double GraphicCacheLowerLimitMb { get; set; } =
    10;

  public double GraphicCacheUpperLimitMb { get; set; } =
    1200;
  
  /// <summary>
  /// Reads and writes the static CubeTree.DispCacheMb, so all instances share one value and saving
  /// records whatever it holds at that moment.
  /// </summary>
  public long GraphicCacheMb
  {
    get => CubeTree.DispCacheMb;
    set => CubeTree.DispCacheMb = value;
  }

  /// <summary>
  /// The twelve default keys are MachiningStep property names taken with nameof, matching how
  /// UserService keys its present accessors by property name.
  /// </summary>
  public List<string>
    DisplayedStepPresentKeyList { get; set; } =
    new(new[]{
      nameof(Hi.MachiningSteps.MachiningStep.View),
      nameof(Hi.MachiningSteps.MachiningStep.ShapeOfSelection),
      nameof(Hi.MachiningSteps.MachiningStep.TouchUp),
      nameof(Hi.MachiningSteps.MachiningStep.HoleMaking),
      nameof(Hi.MachiningSteps.MachiningStep.AroundMilling),
      nameof(Hi.MachiningSteps.MachiningStep.Slitting),
      nameof(Hi.MachiningSteps.MachiningStep.ThreeDMilling),
      nameof(Hi.MachiningSteps.MachiningStep.ChangeTool),
      nameof(Hi.MachiningSteps.MachiningStep.ChangeCutterParameterOnControl),
      nameof(Hi.MachiningSteps.MachiningStep.ReferencePointShift),
      nameof(Hi.MachiningSteps.MachiningStep.Goto),
      nameof(Hi.MachiningSteps.MachiningStep.ChangePlane),
      });

  public FixtureEditorDisplayeeConfig
    FixtureSetupDisplayeeConfig { get; set; } = new();
  
  public WorkpieceEditorDisplayeeConfig
    EquipmentWorkpieceSetupDisplayeeConfig { get; set; } = new();
  
  public PlayerDivConfig PlayerDivConfig { get; set; } = new();
}
