/*
 * Result record that pairs a success flag with message DTOs copied from a MessageCollector. The
 * two parameterless factories each build a failed result holding one configuration error.
 */
using Hi.Common.Messages;
using System.Collections.Generic;
using System.Linq;

namespace Hi.MachiningProcs;

public record ApiActionResult(bool Success, IReadOnlyList<MessageDto> Messages)
{
	public static ApiActionResult FromCollector(MessageCollector collector, bool? success = null)
	{
		var messages = collector.Messages.Select(MessageDto.From).ToList();
		// With no explicit success value, the result succeeds only if no converted message has
		// severity text equal to the name of MessageSeverity.Error.
		return new ApiActionResult(success ?? !messages.Any(c => c.Severity == MessageSeverity.Error.ToString()), messages);
	}

	public static ApiActionResult NoActiveSession()
	{
		var collector = new MessageCollector();
		MessageUtil.ConfigurationError(collector, "current-session", "請先執行首件切削並建立當前會話。");
		return FromCollector(collector, false);
	}

	public static ApiActionResult NoProjectLoaded()
	{
		var collector = new MessageCollector();
		MessageUtil.ConfigurationError(collector, "no-project-loaded", "請先載入機床模型或專案。");
		return FromCollector(collector, false);
	}
}
