/*
 * Holds configured cloud servers by name plus an optional portal URL, and derives from them an
 * ordered server list and a display portal address. EffectivePortalUrl builds on OrderedServers,
 * so its fallback follows the same filtering and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.RalroTraKits.Cloud;

public sealed class CloudConfig
{
    public Dictionary<string, CloudServerConfig> Servers
    {
        get; set;
    } = new(StringComparer.OrdinalIgnoreCase);

    public string PortalUrl
    {
        get; set;
    }

    /// <summary>
    /// Drops null entries and blank URLs, sorts by Priority ascending with ties broken by key
    /// ignoring case, and trims whitespace and trailing slashes. A null Servers gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<CloudServer> OrderedServers() =>
        Servers == null
            ? (IReadOnlyList<CloudServer>)Array.Empty<CloudServer>()
            : Servers.Where(p => p.Value != null &&
                !string.IsNullOrWhiteSpace(p.Value.Url)).OrderBy(p =>
                p.Value.Priority).ThenBy(p => p.Key,
                StringComparer.OrdinalIgnoreCase).Select(p => new CloudServer(
                p.Key, p.Value.Url.Trim().TrimEnd('/'),
                p.Value.Priority)).ToList();

    /// <summary>
    /// 展示用门户地址：配置优先；缺省时由首个可用源 BaseUrl 的站点根
    /// 加上 <see cref="ServerPaths.Portal"/> 推得；无可用源时返回 null。
    /// </summary>
    public string EffectivePortalUrl()
    {
        if (!string.IsNullOrWhiteSpace(PortalUrl))
        {
            return PortalUrl.Trim();
        }

        var first = OrderedServers().FirstOrDefault();
        if (first == null ||
            !System.Uri.TryCreate(first.BaseUrl, System.UriKind.Absolute,
                out var abs))
        {
            return null;
        }

        // GetLeftPart(Authority) keeps only the scheme, host and port, so any path on the first
        // BaseUrl is dropped before the portal path is added.
        return abs.GetLeftPart(System.UriPartial.Authority) +
            ServerPaths.Portal;
    }
}

public sealed class CloudServerConfig
{
    public string Url
    {
        get; set;
    }
    public int Priority
    {
        get; set;
    }
}

public sealed class CloudServer
{
    public CloudServer(string key, string baseUrl, int priority)
    {
        Key = key;
        BaseUrl = baseUrl;
        Priority = priority;
    }

    public string Key
    {
        get;
    }
    public string BaseUrl
    {
        get;
    }
    public int Priority
    {
        get;
    }
}
