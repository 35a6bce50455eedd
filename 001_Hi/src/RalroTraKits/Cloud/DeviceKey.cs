using System;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The cloud client's machine bond: one persistent, non-exportable P-256
/// signing key whose SPKI identifies the machine; the <c>mid</c> is the
/// SHA-256 hash of that SPKI.
/// </summary>
/// <remarks>
/// Every key failure is classified and reported: an unusable key is
/// recreated and the reason is kept in <see cref="DeviceIdentity.Replaced"/>.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class DeviceKey
{
    /// <summary>NTE_BAD_KEY (0x80090003).</summary>
    private const int NteBadKey = unchecked((int)0x80090003);
    /// <summary>NTE_BAD_DATA (0x80090005).</summary>
    private const int NteBadData = unchecked((int)0x80090005);
    /// <summary>NTE_BAD_KEY_STATE (0x8009000B).</summary>
    private const int NteBadKeyState = unchecked((int)0x8009000B);
    /// <summary>NTE_EXISTS (0x8009000F) — an object by the name already exists.</summary>
    private const int NteExists = unchecked((int)0x8009000F);
    /// <summary>NTE_DECRYPTION_FAILURE (0x8009002C).</summary>
    private const int NteDecryptionFailure = unchecked((int)0x8009002C);

    /// <summary>
    /// Opens this machine's bond key, creating a fresh one where the store has
    /// no key by the name. A key that exists but can no longer be used is
    /// replaced, and the identity records why.
    /// </summary>
    public static DeviceIdentity OpenOrCreate(string keyName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        var recreated = false;
        string replaced = null; // why an existing identity was retired
        CngKey key = null;
        bool exists;
        try
        {
            // Asking for existence can itself throw when the store is damaged, so it sits in its
            // own try before any open.
            exists = CngKey.Exists(keyName);
        }
        catch (CryptographicException ex) when (IsUnusable(ex))
        {
            // The store cannot even answer the existence question: recreate, classified.
            replaced = ClassifyKeyError(
                "The device key became unusable — the identity was "
                + "recreated; the server will require a fresh approval",
                ex);
            key = Create(keyName, overwrite: true);
            recreated = true;
            // Marks the key as settled so the open and create branches below are both skipped.
            exists = true; // handled: key is set
        }

        if (key == null && exists)
        {
            try
            {
                // An existing key is opened, never overwritten, so the machine keeps its mid and
                // its server approval.
                key = CngKey.Open(keyName);
            }
            catch (CryptographicException ex) when (IsUnusable(ex))
            {
                // A key bearing this name stands but cannot be used:
                // the identity is replaced, the reason classified.
                replaced = ClassifyKeyError(
                    "The device key became unusable — the identity was "
                    + "recreated; the server will require a fresh approval",
                    ex);
                // Overwriting yields a new SPKI and therefore a new mid; the recorded reason
                // explains the change.
                key = Create(keyName, overwrite: true);
                recreated = true;
            }
        }

        if (key == null)
        {
            try
            {
                // Create without overwrite first, so a key made concurrently by another process is
                // not clobbered.
                key = Create(keyName, overwrite: false);
                recreated = true;
            }
            catch (CryptographicException) when (CngKey.Exists(keyName))
            {
                // Another creator won the race: adopt what stands.
                key = CngKey.Open(keyName);
            }
            catch (CryptographicException ex) when (ex.HResult == NteExists)
            {
                // The provider reports a key by the name although it could not
                // be found: overwrite it, classified.
                replaced = ClassifyKeyError(
                    "The device key container named the same was found but "
                    + "could not be used — the identity was recreated; the "
                    + "server will require a fresh approval",
                    ex);
                // Overwrite only after the provider insists the name is taken yet Exists said it
                // is not.
                key = Create(keyName, overwrite: true);
                recreated = true;
            }
        }

        // Finish disposes the key handle; only public material leaves this method.
        return Finish(keyName, key, recreated, replaced);
    }

    /// <summary>
    /// Opens this machine's bond key WITHOUT creating or replacing anything.
    /// Returns null when the key does not exist or cannot be used;
    /// <paramref name="problem"/> says which.
    /// </summary>
    public static DeviceIdentity TryOpen(string keyName, out string problem)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        try
        {
            if (!CngKey.Exists(keyName))
            {
                problem = $"the device key {keyName} is missing — no identity stands yet";
                return null;
            }
            problem = null;
            // A present key that fails to open falls to the catch and is reported, never replaced.
            return Finish(keyName, CngKey.Open(keyName), false, null);
        }
        catch (CryptographicException ex)
        {
            problem = ClassifyKeyError($"The device key {keyName} could not be opened — the bond is severed", ex);
            return null;
        }
    }

    /// <summary>
    /// Replaces whatever stands under the name with a fresh key.
    /// </summary>
    public static DeviceIdentity Recreate(string keyName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        // Always yields a new SPKI and mid; Replaced stays null because the caller chose this.
        return Finish(keyName, Create(keyName, overwrite: true), true, null);
    }

    /// <summary>
    /// Removes the key so the next use enrolls fresh. Returns false when no
    /// key stood. An unusable key is overwritten first so it can be removed.
    /// </summary>
    public static bool Delete(string keyName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        CngKey key;
        try
        {
            if (!CngKey.Exists(keyName)) return false;
            key = CngKey.Open(keyName);
        }
        catch (CryptographicException ex) when (IsUnusable(ex))
        {
            // An unusable key cannot be opened for deletion, so it is overwritten with a fresh one
            // and that one is deleted.
            key = Create(keyName, overwrite: true);
        }
        using (key) key.Delete();
        return true;
    }

    /// <summary>
    /// The error codes that mean the provider will not deliver this key any more.
    /// </summary>
    public static bool IsUnusable(CryptographicException ex) =>
        ex != null && ex.HResult is NteBadKey or NteBadData or NteBadKeyState or NteDecryptionFailure;

    /// <summary>Formats a classified key failure with its error code.</summary>
    private static string ClassifyKeyError(string what, CryptographicException ex) =>
        $"{what} (0x{ex.HResult:X8} {ex.Message})";

    private static CngKey Create(string keyName, bool overwrite)
    {
        // Signing-only and non-exportable: the private key cannot leave the provider, only its
        // public SPKI.
        return CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters
        {
            ExportPolicy = CngExportPolicies.None, // never exportable
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = overwrite
                ? CngKeyCreationOptions.OverwriteExistingKey
                : CngKeyCreationOptions.None,
        });
    }

    private static DeviceIdentity Finish(string keyName, CngKey key, bool recreated, string replaced)
    {
        using (key)
        using (var ecdsa = new ECDsaCng(key))
        {
            // The mid is a 32-byte SHA-256 of the DER SPKI, so it changes whenever the key is
            // recreated.
            var spki = ecdsa.ExportSubjectPublicKeyInfo();
            var mid = SHA256.HashData(spki);
            return new DeviceIdentity(keyName, spki, mid, recreated, replaced);
        }
    }
}

/// <summary>
/// A resolved machine identity: the key's SPKI plus its id <c>mid</c> — the
/// SHA-256 fingerprint of that SPKI.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly string keyName;
    private readonly byte[] spki;
    private readonly byte[] mid;
    private readonly string spkiB64u;
    private readonly string midB64u;
    private readonly bool created;
    private readonly string replaced;

    public DeviceIdentity(string keyName, byte[] spki, byte[] mid, bool created, string replaced = null)
    {
        this.keyName = keyName;
        this.spki = spki;
        this.mid = mid;
        spkiB64u = CloudBase64Url.Encode(spki);
        midB64u = CloudBase64Url.Encode(mid);
        this.created = created;
        this.replaced = replaced;
    }

    public string KeyName => keyName;
    public byte[] Spki => spki;
    public byte[] Mid => mid;
    public string SpkiB64u => spkiB64u;
    public string MidB64u => midB64u;

    /// <summary>True when <see cref="DeviceKey.OpenOrCreate"/> had to mint a new key.</summary>
    public bool Created => created;

    /// <summary>Why the previous key was retired (null when this is the original bond).</summary>
    public string Replaced => replaced;
}
