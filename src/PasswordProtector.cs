using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorbeTix;

/// <summary>
/// Rewrites `password` in bridge-config.json from plaintext to a Windows DPAPI
/// (CurrentUser scope) encrypted blob on first run after install. The config
/// ships in plaintext so an install/upgrade can just overwrite the file and
/// restart. A value carrying the "enc:" prefix is already encrypted and is
/// decrypted in memory; anything else is treated as freshly-pasted plaintext
/// and rewritten in place.
///
/// DPAPI's CurrentUser scope binds the blob to the Windows account and machine
/// it was encrypted on, so the file is unreadable under any other account or
/// on any other machine.
/// </summary>
internal static class PasswordProtector
{
    private const string Marker = "enc:";

    /// <summary>
    /// Returns the plaintext password to use at runtime. On the first run after
    /// install (or after the file is re-pasted with a fresh plaintext value),
    /// the on-disk value is replaced with an encrypted blob before this returns.
    /// </summary>
    public static string EnsureProtected(string stored, string configPath, string rawJson)
    {
        // The check is ordinal and case-sensitive, so "ENC:" is treated as plaintext and would be
        // encrypted again.
        if (stored.StartsWith(Marker, StringComparison.Ordinal))
        {
            return Unprotect(stored[Marker.Length..]);
        }

        var encrypted = Marker + Protect(stored);
        // The file is rewritten before this method returns, so a failed rewrite fails the whole
        // config load even though the plaintext is already in memory.
        RewritePasswordInPlace(configPath, rawJson, encrypted);
        BridgeCore.Log("connector password was plaintext on disk; encrypted it at rest (DPAPI, current user).");
        // The caller gets the plaintext it passed in, not a round-tripped decrypt of the new blob.
        return stored;
    }

    private static string Protect(string plaintext)
    {
        EnsureWindows();
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser));
    }

    private static string Unprotect(string base64Cipher)
    {
        EnsureWindows();
        byte[] cipher;
        try
        {
            cipher = Convert.FromBase64String(base64Cipher);
        }
        catch (FormatException ex)
        {
            throw new Exception($"encrypted password is not valid base64 — the config may be corrupt: {ex.Message}");
        }

        try
        {
            // DPAPI ties the blob to the account the service runs as, so changing the service
            // logon account makes this step fail.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            throw new Exception(
                "could not decrypt the connector password — it was encrypted under a different " +
                "Windows account or machine. Re-paste the one-time connector password into " +
                $"bridge-config.json (plaintext) and restart. ({ex.Message})");
        }
    }

    /// <summary>
    /// Replaces just the `password` field's string value in the raw config JSON
    /// with <paramref name="newValue"/>, keeping the rest of the text (formatting,
    /// field order) as it was. Uses JsonDocument only to read the current value.
    /// </summary>
    private static void RewritePasswordInPlace(string configPath, string rawJson, string newValue)
    {
        using var doc = JsonDocument.Parse(rawJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("password", out var p)
            || p.ValueKind != JsonValueKind.String)
        {
            throw new Exception("could not locate a string \"password\" field to re-encrypt in bridge-config.json");
        }

        // The current value's raw text, quotes and escapes as they stand in the file, is what
        // is searched for; JsonSerializer produces the quoted form of the replacement.
        var oldQuoted = p.GetRawText();
        var newQuoted = JsonSerializer.Serialize(newValue);

        // Searching only from the "password" key forward — not at a fixed offset —
        // keeps this robust to JSON formatting changes: the first occurrence of this
        // exact quoted string at/after the key's own position is taken as the value.
        var keyIdx = rawJson.IndexOf("\"password\"", StringComparison.Ordinal);
        if (keyIdx < 0)
        {
            throw new Exception("could not find the \"password\" key span to rewrite in bridge-config.json");
        }

        // If the password value text also appears in an earlier field that comes after the key
        // name (for example when "password" sits inside another value), the first match is taken.
        var valueIdx = rawJson.IndexOf(oldQuoted, keyIdx, StringComparison.Ordinal);
        if (valueIdx < 0)
        {
            throw new Exception("could not find the password value span to rewrite in bridge-config.json (file may use unusual encoding)");
        }

        var updated = rawJson.Substring(0, valueIdx) + newQuoted + rawJson.Substring(valueIdx + oldQuoted.Length);

        // Write to a temp file and swap it over the real one, so an interrupted
        // write can't leave bridge-config.json truncated or empty. The file is
        // written as UTF-8 without a BOM.
        var tmpPath = configPath + ".tmp";
        File.WriteAllText(tmpPath, updated, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // The move replaces the config with overwrite enabled; the .tmp file is left behind if the
        // move fails.
        File.Move(tmpPath, configPath, overwrite: true);
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "DPAPI password protection requires Windows. The Alterio QuickBooks Bridge only runs on Windows.");
        }
    }
}
