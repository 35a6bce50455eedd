namespace Hi.Common.Messages;

/// <summary>Keeps every reported message in order.</summary>
public class MessageCollector : IProgress<IMessage>
{
    public List<IMessage> Messages { get; } = [];

    public void Report(IMessage value) => Messages.Add(value);
}

/// <summary>Calls its action on the reporting thread for each value.</summary>
public class ActionProgress<T>(Action<T> action) : IProgress<T>
{
    public void Report(T value) => action?.Invoke(value);
}
