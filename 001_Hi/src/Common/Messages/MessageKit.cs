namespace Hi.Common.Messages;

/// <summary>
/// The application's message outlet. Each added message passes through the
/// <see cref="OnAdding"/> handlers in turn, each receiving what the previous one returned.
/// </summary>
public class MessageKit
{
    public static MessageKit Default { get; } = new();

    public Func<object, object> OnAdding;

    public object Add(object message)
    {
        if (OnAdding is { } handlers)
            foreach (Func<object, object> handler in handlers.GetInvocationList())
                message = handler(message);
        return message;
    }

    public static void AddMessage(object message) => Default.Add(message);

    public static void AddWarning(string text)
        => Default.Add(new TextMessage(MessageSeverity.Warning, MessageCategory.System, null, text));
}
