namespace Hi.Common;

/// <summary>
/// The paths are relative and use forward slashes. They are const, so callers compile the values
/// in.
/// </summary>
public static class ResourceUtil
{
  public const string ResourceFolder
    = "Resource";

  public const string CoatingMaterialFolder
    = $"{ResourceFolder}/CoatingMaterial";

  public const string CuttingParameterFolder
    = $"{ResourceFolder}/CuttingParameter";

  public const string WorkpieceMaterialFolder
    = $"{ResourceFolder}/WorkpieceMaterial";

  public const string StructureMaterialFolder
    = $"{ResourceFolder}/StructureMaterial";

  public const string CutterFolder
    = $"{ResourceFolder}/Cutter";

  public const string HolderFolder
    = $"{ResourceFolder}/Holder";

  public const string MachineToolFolder
    = $"{ResourceFolder}/MachineTool";

  public const string SpindleCapabilityFolder
    = $"{ResourceFolder}/SpindleCapability";
}
