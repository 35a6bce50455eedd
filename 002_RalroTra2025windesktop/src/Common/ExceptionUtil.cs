using System.Windows;

namespace RalroTra_2025_win_desktop;

/// <summary>
/// The UI part of <see cref="Hi.Common.ExceptionUtil"/>: an exception caught by a window or
/// control is reported through the library and shown in a message box over that window. It
/// stands in the app's root namespace, so the app's calls reach it before the library's class.
/// </summary>
public static class ExceptionUtil
{
    public static void ShowException(this Exception exception, object? owner = null)
    {
        Hi.Common.ExceptionUtil.ShowException(exception, owner);
        // Callers may be on any thread; the box is shown on the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var window = owner as Window ?? (owner is DependencyObject d ? Window.GetWindow(d) : null);
            if (window != null)
                MessageBox.Show(window, exception.Message, exception.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(exception.Message, exception.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    /// <summary>
    /// Awaits the task and shows what it throws instead of passing it on.
    /// </summary>
    public static async Task ShowIfCatched(this Task task, object? owner = null)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            ex.ShowException(owner);
        }
    }
}
