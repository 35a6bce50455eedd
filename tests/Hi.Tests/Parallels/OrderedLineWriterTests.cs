using Hi.Parallels;
using Xunit;

namespace Hi.Tests.Parallels;

public class OrderedLineWriterTests
{
    [Fact]
    public void LinesAddedOutOfOrderAreWrittenInIndexOrderIntoANewDirectory()
    {
        var file = Path.Combine(Path.GetTempPath(), "hi-ordered-" + Guid.NewGuid().ToString("N"), "sub", "lines.txt");
        using (var writer = new OrderedLineWriter(file, [0, 1, 2, 3]))
        {
            Parallel.ForEach(new[] { 3, 1, 2, 0 }, i => writer.Add(i, "line" + i));
            writer.Wait();
        }
        Assert.Equal(["line0", "line1", "line2", "line3"], File.ReadAllLines(file));
        using (var writer = new OrderedLineWriter(file, [0]))
        {
            writer.Add(0, "x");
            writer.Wait();
        }
        Assert.Equal(["x"], File.ReadAllLines(file));
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(file))!, true);
    }
}
