using Hi.Common.Messages;

namespace Hi.Common;

/// <summary>Shows an exception to the user through the message channel.</summary>
public static class ExceptionUtil
{
    /// <param name="owner">The window the message belongs to, where there is one.</param>
    public static void ShowException(Exception exception, object owner = null)
        => MessageKit.AddWarning(exception.ToString());
}
