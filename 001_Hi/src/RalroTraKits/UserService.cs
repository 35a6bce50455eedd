/*
 * Keeps the user settings for a session and decides which machining-step values are offered and
 * shown. Step keys come from MachiningStep properties marked with PresentAttribute plus any added
 * entries, and the config's key list picks and orders the shown ones. Saving writes the config to
 * UserConfigPath, either directly or through a LooseRunner that Dispose releases.
 */
using Hi.Common;
using Hi.Cbtr;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Mech;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.SessionCommands;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Hi.RalroTraKits;

public class UserService
  : IDisposable
{
  public UserConfig UserConfig 
  {
    get => _UserConfig;
    set => _UserConfig = value;
  }
  UserConfig _UserConfig = new();

  public string? UserConfigPath 
  {
    get => _UserConfigPath;
    set => _UserConfigPath = value;
  }
  string? _UserConfigPath;

  /// <summary>
  /// True only when the user turned the option on and the Physics feature is licensed.
  /// </summary>
  public bool EnablePhysics =>
    UserConfig.ShowPhysicsOptions != default && IsPhysicsLicensed;

  public bool IsPhysicsLicensed =>
    Licenses.License.IsLoggedIn(Licenses.AuthFeature.Physics);
    
  readonly ILogger Logger;

  LooseRunner LooseRunner;
  
  public UserService(ILogger logger)
  {
    Logger = logger;
    LooseRunner = new(logger);
  }

  public UserService(UserConfig appConfig, ILogger logger)
    : this(logger)
  {
    UserConfig = appConfig;
  }

  /// <summary>
  /// Does nothing without a path; errors are logged rather than thrown, so callers carry on.
  /// </summary>
  public void SaveUserConfig()
  {
    try
    {
      if (UserConfigPath != null)
        XmlUtil.MakeXmlSourceFile(UserConfig, UserConfigPath, false);
    }
    catch (Exception ee)
    {
      Logger?.LogError(ee, Strings.CannotRecordResource, ee.Message);
    }
  }

  public void LooseSaveUserConfig()
  {
    LooseRunner.TryRun(LooseSaveUserConfigCore, default);

    void LooseSaveUserConfigCore(CancellationToken cancellationToken)
    {
      SaveUserConfig();
    }
  }

  public Dictionary<string, MachiningSteps.PresentAccess>
    AdditionalStepPresentAccess
  {
    get => _AdditionalStepPresentAccess;
    set => _AdditionalStepPresentAccess = value;
  }
  Dictionary<string, MachiningSteps.PresentAccess>
    _AdditionalStepPresentAccess = new();
  
  /// <summary>
  /// Rebuilt by reflection on every read. The Dictionary constructor throws on a duplicate key, so
  /// an added key must not equal a marked property name. Each accessor reads that property from the
  /// step object passed to it.
  /// </summary>
  public Dictionary<string, MachiningSteps.PresentAccess>
    StepPresentAccessDictionary =>
    new(AdditionalStepPresentAccess.Concat(
      typeof(Hi.MachiningSteps.MachiningStep).GetProperties()
      .Where(x => x.GetCustomAttribute<PresentAttribute>() != default)
      .ToDictionary
      ( x => x.Name,
        x => new Hi.MachiningSteps.PresentAccess(
          x.GetCustomAttribute<Hi.MachiningSteps.PresentAttribute>(),
          y => x.GetValue(y)
          )
        )
      ));

  public List<string> CandidateStepPresentKeyList =>
    StepPresentAccessDictionary.Keys.ToList();

  public List<KeyValuePair<string, MachiningSteps.PresentAccess>>
    DisplayedStepPresentAccessList
  {
    // Keeps the order of the configured keys and skips keys with no accessor; for example ["Goto",
    // "Missing", "View"] gives Goto then View. A key listed twice appears twice.
    get
    {
      var keyList = UserConfig.DisplayedStepPresentKeyList;

      var list = new List<KeyValuePair<string, MachiningSteps.PresentAccess>>(
        keyList.Count);
      
      var dictionary = StepPresentAccessDictionary;

      foreach (var key in keyList)
      {
        if (dictionary.TryGetValue(key, out var present))
          list.Add(new(key, present));
      }
      
      return list;
    }
  }

  public object? SelectedItem
  {
    get => _SelectedObject;
    set => _SelectedObject = value;
  }
  object? _SelectedObject;


  /// <summary>
  /// disposedValue makes any later call do nothing.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if(!disposedValue)
    {
      if( disposing )
      {
        LooseRunner.Dispose();
      }

      disposedValue = true;
    }
  }

  public void Dispose()
  {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  bool disposedValue;

}
