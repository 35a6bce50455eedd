using System.IO;

namespace Hi.Physics
{
    /// <summary>The physical state carried from step to step.</summary>
    public sealed class SeqPhysicsState
    {
        public SeqPhysicsState(double power_W, double energy_J, double toolTemperature_C)
        {
            Power_W = power_W;
            Energy_J = energy_J;
            ToolTemperature_C = toolTemperature_C;
        }

        public SeqPhysicsState(BinaryReader reader) : this(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) { }

        public double Power_W { get; }
        /// <summary>Energy spent up to the end of the step.</summary>
        public double Energy_J { get; }
        public double ToolTemperature_C { get; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(Power_W);
            writer.Write(Energy_J);
            writer.Write(ToolTemperature_C);
        }
    }
}
