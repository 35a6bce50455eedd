namespace Hi.Machining.MachiningEquipmentUtils;

/// <summary>
/// Only a getter; the holder decides when its equipment changes.
/// </summary>
public interface IGetMachiningEquipment
{
    MachiningEquipment MachiningEquipment { get; }
}
