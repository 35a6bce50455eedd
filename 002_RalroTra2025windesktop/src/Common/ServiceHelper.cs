using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;

namespace RalroTra_2025_win_desktop.Common;

public static class ServiceHelper
{
    /// <summary>
    /// Throws when the provider is unset or the service is missing, so the result is never null
    /// despite the nullable return.
    /// </summary>
    public static T? GetService<T>() where T : class
    {
        return App.ServiceProvider?.GetService<T>() 
            ?? throw new InvalidOperationException($"Service of type {typeof(T).Name} is not registered.");
    }

    public static T? GetRequiredService<T>() where T : class
    {
        return App.ServiceProvider?.GetRequiredService<T>()
            ?? throw new InvalidOperationException($"Service of type {typeof(T).Name} is not registered.");
    }

    /// <summary>
    /// Shows one window of type <typeparamref name="T"/> per holder field: an open window is
    /// activated, otherwise a new one is resolved, stored in <paramref name="current"/>, owned by
    /// <paramref name="owner"/> and shown. The caller clears the field when the window closes.
    /// </summary>
    public static (T window, bool isNewWindow) ShowOrActivateWindow<T>(this IServiceProvider? serviceProvider, ref T? current, Window owner) where T : Window
    {
        if (current != null)
        {
            current.Activate();
            return (current, false);
        }
        current = serviceProvider!.GetRequiredService<T>();
        current.Owner = owner;
        current.Show();
        return (current, true);
    }
}
