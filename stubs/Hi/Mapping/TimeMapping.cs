// Stand-in for the time-mapping engine (Hi.Mapping TimeMapping): laying measured shots (force,
// moment, acceleration samples) onto the machining steps by time. No measured file is read and no
// shot is mapped; the calls report that, and the step-to-shot dictionary stays empty.
using System.Collections.Concurrent;
using Hi.Common;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Numerical.StepSelectionUtils;

namespace Hi.Mapping;

public class TimeMapping
{
    /// <summary>Shots by step index.</summary>
    public ConcurrentDictionary<int, List<ITimeShot>> StepToTimeShotListDictionary { get; } = new();

    public void WaitMapping(CancellationToken cancellationToken) => cancellationToken.ThrowIfCancellationRequested();

    public void EvictTimeShotFile(string relFile)
    {
    }

    public void Clear() => StepToTimeShotListDictionary.Clear();

    public void MapSeriesByActualTime(string shotRelFile, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode, ClStrip clStrip,
        IProgress<IMessage> progress, CancellationToken cancellationToken, Range<int> stepSection, object options)
        => NotMapped(progress, shotRelFile);

    public void Map(Range<int> stepSection, FileTimecodeSection fileTimeSection, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode,
        ClStrip clStrip, IProgress<IMessage> progress, CancellationToken cancellationToken)
        => NotMapped(progress, fileTimeSection?.RelFile);

    public void Map(string key, IFileTimeSection fileTimeSection, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode,
        ClStrip clStrip, IProgress<IMessage> progress, CancellationToken cancellationToken)
        => NotMapped(progress, fileTimeSection?.RelFile ?? key);

    public void MapSingleByCsvFile(string path, MapSingleCsvConfig csvConfig, ClStrip clStrip, IProgress<IMessage> progress)
        => NotMapped(progress, path);

    public void MapSeriesByCsvFile(string path, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode, MapSeriesCsvConfig csvConfig,
        ClStrip clStrip, IProgress<IMessage> progress, CancellationToken cancellationToken)
        => NotMapped(progress, path);

    /// <summary>Keeps a measured file under <paramref name="key"/> for a later map; false when it is missing.</summary>
    public bool AddTimeData(string key, string path, double beginTime, double endTime) => File.Exists(path);

    public void Preserve()
    {
    }

    public void BeginPreserve()
    {
    }

    public void EndPreserve()
    {
    }

    public void BeginSelection(string key, AnchorMode anchorMode, IStepShift shift, ClStrip clStrip)
    {
    }

    public void EndSelection(string key, AnchorMode anchorMode, IStepShift shift, ClStrip clStrip)
    {
    }

    /// <summary>Writes no shot file: no shots are mapped.</summary>
    public void WriteShotFiles(string pathTemplate, double resolutionPeriod_ms, IReadOnlyList<string> ncNames, IProgress<IMessage> progress)
        => progress?.SystemWarning(nameof(WriteShotFiles), "No mapped shots to write (stand-in).");

    private static void NotMapped(IProgress<IMessage> progress, string source)
        => progress?.SystemWarning(nameof(TimeMapping), $"{source}: measured shots are not mapped (stand-in).");
}
