using Hi.Geom;
using Hi.MachiningProcs;
using Hi.Numerical;
using Xunit;

namespace Hi.Tests.MachiningProcs;

public class ControllerSettingsTests
{
    [Fact]
    public async Task ControllerSettingsEditedOnTheProjectAreSavedAndLoadedWithIt()
    {
        var dir = Directory.CreateTempSubdirectory("hi-ncenv-");
        try
        {
            var path = Path.Combine(dir.FullName, "Main.hincproj");
            var service = new LocalProjectService();
            service.NewProject(path);
            var ncEnv = service.MachiningProject.NcRunner.NcEnv;
            ncEnv.CncBrand = CncBrand.Heidenhain;
            ncEnv.RapidFeedrate_mmdmin = 12345;
            ncEnv.IsoCoordinateTable[1] = new Vec3d(10, 20, 30);
            service.SaveProject();

            var loaded = new LocalProjectService();
            await loaded.LoadProject(path);
            var back = loaded.MachiningProject.NcRunner.NcEnv;
            Assert.Equal(CncBrand.Heidenhain, back.CncBrand);
            Assert.Equal(12345, back.RapidFeedrate_mmdmin);
            Assert.Equal(20, back.IsoCoordinateTable[1].Y);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
