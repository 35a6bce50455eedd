/*
 * Flattens an IMessage into a record of four strings, turning severity and category into text with
 * ToString.
 */
using Hi.Common.Messages;

namespace Hi.MachiningProcs;

public record MessageDto(string Severity, string Category, string Id, string Notification)
{
	public static MessageDto From(IMessage message)
	{
		return new MessageDto(
			message.GetSeverity().ToString(),
			message.GetCategory().ToString(),
			message.GetId(),
			message.GetNotification());
	}
}
