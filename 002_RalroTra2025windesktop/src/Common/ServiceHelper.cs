using Microsoft.Extensions.DependencyInjection;
using System;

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
}
