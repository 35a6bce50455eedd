/*
 * Builds a per-request progress that stores each message in a fresh collector and also forwards it
 * to the project's shell progress when one exists. Failure turns that collector into a 409
 * Conflict body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Hi.Common.Messages;
namespace Hi.MachiningProcs;

public partial class SessionShellController
{
    (IProgress<IMessage> Progress, MessageCollector Collector) CollectingProgress()
    {
        var collector = new MessageCollector();
        var shellProgress = ProjectService().ShellProgress;
        var progress = new ActionProgress<IMessage>(message =>
        {
            collector.Report(message);
            shellProgress?.Report(message);
        });
        return (progress, collector);
    }

    static ActionResult Failure(MessageCollector collector)
    {
        return new ConflictObjectResult(
            ApiActionResult.FromCollector(collector, success: false));
    }
}
