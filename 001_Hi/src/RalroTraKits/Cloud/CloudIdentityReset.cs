using System.Runtime.Versioning;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Clears this computer's on-device identity so the same member account can
/// activate fresh. It deletes the device key and the data directory.
/// </summary>
/// <remarks>
/// Before touching anything, it checks the data directory's lock files. If
/// another instance holds one of them, it names that file and stops.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class CloudIdentityReset
{
    /// <summary>Removed the identity, or there was nothing there.</summary>
    public const int Done = 0;

    /// <summary>A step failed.</summary>
    public const int Failed = 1;

    /// <summary>Another instance holds one of the data directory's lock files.</summary>
    public const int RalroTraRunning = 2;

    /// <summary>
    /// Deletes the signing key named <paramref name="deviceKeyName"/> and the
    /// whole <paramref name="dataDirectory"/>, and reports each step on
    /// <paramref name="output"/>.
    /// </summary>
    public static int Run(string dataDirectory, string deviceKeyName, TextWriter output)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentException.ThrowIfNullOrEmpty(deviceKeyName);
        ArgumentNullException.ThrowIfNull(output);

        // Key and directory failures are collected instead of returned early, so one failing step
        // does not skip the other.
        var failed = false;

        // Locks are only checked when the directory exists. With no directory there is nothing
        // another instance could hold.
        if (Directory.Exists(dataDirectory))
        {
            // The first held file stops the run before anything is deleted, so a running instance
            // never loses its key or data.
            foreach (var file in new[] { ala.atx.Rt(), ala.atx.RU() })
            {
                if (!Locked(Path.Combine(dataDirectory, file)))
                {
                    continue;
                }

                output.WriteLine(ala.atx.Ru() + file + ala.atx.RV());

                return RalroTraRunning;
            }

            // Read before the directory is deleted, so the login can still be reported. A missing
            // or unreadable record only skips that line.
            var chain = CloudFiles.ReadJson<ChainRecord>(Path.Combine(dataDirectory, ala.atx.Rv()), null);
            if (chain?.Login is not null)
            {
                output.WriteLine(ala.atx.RW() + chain.Login + ala.atx.Rw());
            }
        }

        // The key is deleted even when the data directory is already gone.
        try
        {
            output.WriteLine(DeviceKey.Delete(deviceKeyName)
                                 ? ala.atx.RY() + deviceKeyName + ala.atx.Ry()
                                 : ala.atx.RX() + deviceKeyName + ala.atx.Rx());
        }
        catch (System.Security.Cryptography.CryptographicException error)
        {
            output.WriteLine(ala.atx.RY() + deviceKeyName + ala.atx.RZ() + error.Message);
            failed = true;
        }

        try
        {
            if (Directory.Exists(dataDirectory))
            {
                // Recursive, so the directory goes even when it still holds files.
                Directory.Delete(dataDirectory, true);
                output.WriteLine(dataDirectory + ala.atx.Rz());
            }
            else
            {
                output.WriteLine(dataDirectory + ala.atx.bm());
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            output.WriteLine(dataDirectory + ala.atx.rA() + error.Message);
            failed = true;
        }

        output.WriteLine(failed ? ala.atx.rB() : ala.atx.ra());

        return failed ? Failed : Done;
    }

    /// <summary>
    /// True when another process holds <paramref name="path"/> open, so that
    /// it cannot be opened exclusively. A missing file is not held.
    /// </summary>
    private static bool Locked(string path)
    {
        // A missing lock file counts as not held.
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // FileShare.None fails if any other handle is open. The one-byte buffer keeps the
            // probe cheap, and the stream closes at once.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize: 1))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is also treated as held, so a read-only lock file reports a running
            // instance.
            return true;
        }
    }
}
