namespace Hi.Common.Messages;

/// <summary>A message reported through <see cref="IProgress{T}"/>.</summary>
public interface IMessage
{
    MessageSeverity GetSeverity();
    MessageCategory GetCategory();
    /// <summary>The subject the message is about.</summary>
    string GetId();
    /// <summary>The text shown to the user.</summary>
    string GetNotification();
}

public enum MessageSeverity
{
    Message,
    Progress,
    Success,
    Warning,
    Error,
}

/// <summary>Whether a message comes from the program's run or from what the user configured.</summary>
public enum MessageCategory
{
    System,
    Configuration,
}

/// <summary>A plain message; <see cref="ToString"/> gives the notification.</summary>
public record TextMessage(
    MessageSeverity Severity, MessageCategory Category, string Id, string Notification,
    Exception Exception = null) : IMessage
{
    public MessageSeverity GetSeverity() => Severity;
    public MessageCategory GetCategory() => Category;
    public string GetId() => Id;
    public string GetNotification() => Notification;
    public override string ToString() => Notification;
}
