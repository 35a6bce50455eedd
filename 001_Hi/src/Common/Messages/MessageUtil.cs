namespace Hi.Common.Messages;

/// <summary>
/// Reports messages to an <see cref="IProgress{T}"/>; a null progress drops them. The
/// <c>...Fmt</c> forms format their text in the current culture.
/// </summary>
public static class MessageUtil
{
    /// <summary>
    /// Every form ends here; the exception travels on the message but is not added to its text.
    /// </summary>
    static void Put(
        IProgress<IMessage> progress, MessageSeverity severity, MessageCategory category,
        string id, string text, Exception ex = null)
        => progress?.Report(new TextMessage(severity, category, id, text, ex));

    /// <summary>
    /// Error severity with System category; the Configuration forms differ only in the category.
    /// </summary>
    public static void SystemError(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Error, MessageCategory.System, id, text, ex);

    /// <summary>
    /// ToString formats the interpolation in the current culture; a null text gives a message with
    /// a null notification.
    /// </summary>
    public static void SystemErrorFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Error, MessageCategory.System, id, text?.ToString(), ex);

    public static void SystemWarning(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Warning, MessageCategory.System, id, text, ex);

    public static void SystemWarningFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Warning, MessageCategory.System, id, text?.ToString(), ex);

    /// <summary>
    /// Progress reports share the channel with errors; only the severity tells them apart.
    /// </summary>
    public static void SystemProgress(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Progress, MessageCategory.System, id, text, ex);

    public static void SystemProgressFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Progress, MessageCategory.System, id, text?.ToString(), ex);

    public static void SystemSuccess(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Success, MessageCategory.System, id, text, ex);

    public static void SystemSuccessFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Success, MessageCategory.System, id, text?.ToString(), ex);

    public static void SystemMessage(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Message, MessageCategory.System, id, text, ex);

    public static void SystemMessageFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Message, MessageCategory.System, id, text?.ToString(), ex);

    /// <summary>
    /// Configuration category: for problems in what the user set up rather than in the run.
    /// </summary>
    public static void ConfigurationError(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Error, MessageCategory.Configuration, id, text, ex);

    public static void ConfigurationErrorFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Error, MessageCategory.Configuration, id, text?.ToString(), ex);

    public static void ConfigurationWarning(this IProgress<IMessage> progress, string id, string text, Exception ex = null)
        => Put(progress, MessageSeverity.Warning, MessageCategory.Configuration, id, text, ex);

    public static void ConfigurationWarningFmt(this IProgress<IMessage> progress, string id, FormattableString text, Exception ex = null)
        => Put(progress, MessageSeverity.Warning, MessageCategory.Configuration, id, text?.ToString(), ex);

    // The Fmt forms also take text already formatted (an interpolated string joined with others).
    public static void SystemErrorFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => SystemError(progress, id, text, ex);
    /// <summary>
    /// An interpolated string argument binds to these string overloads ahead of the
    /// FormattableString ones. Both format in the current culture, so the text comes out the same.
    /// </summary>
    public static void SystemWarningFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => SystemWarning(progress, id, text, ex);
    public static void SystemProgressFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => SystemProgress(progress, id, text, ex);
    public static void SystemSuccessFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => SystemSuccess(progress, id, text, ex);
    public static void SystemMessageFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => SystemMessage(progress, id, text, ex);
    public static void ConfigurationErrorFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => ConfigurationError(progress, id, text, ex);
    public static void ConfigurationWarningFmt(this IProgress<IMessage> progress, string id, string text, Exception ex = null) => ConfigurationWarning(progress, id, text, ex);
}
