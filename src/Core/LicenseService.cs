using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cylevio.Server.Core;

/// <summary>
/// Offline, stateless verification of Cylevio Remote license keys: an ECDSA
/// signature over a JSON payload, checked against the hard-coded public key below.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// DER-encoded SubjectPublicKeyInfo for an ECDSA public key; only verification happens here, so
    /// keys can be checked without any network access.
    /// </summary>
    private const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED1J49cYOQBO6tA6ubYUNeAS/UbT5" +
        "eI193VTa6a4s1AH+O8SR5Xl2jTefMciL2ClSaUDr0wLSMYJ7+SW/Nq/DTw==";

    /// <summary>Whether Cylevio Remote is unlocked right now.</summary>
    public bool IsLicensed { get; private set; }

    /// <summary>The name the key was issued to, when licensed.</summary>
    public string? IssuedTo { get; private set; }

    public LicenseService(SettingsStore settings) => Refresh(settings.Current.RemoteLicense);

    /// <summary>Re-verify the stored key — call after applying new settings.</summary>
    public void Refresh(string? storedKey)
    {
        // Verify swallows every failure and returns (false, null), so a malformed stored key just
        // leaves the service unlicensed instead of throwing from the constructor.
        var (ok, to) = Verify(storedKey);
        IsLicensed = ok;
        IssuedTo   = ok ? to : null;
    }

    /// <summary>Check a key. Returns (true, holder) when the signature is valid and it is an Cylevio Remote key.</summary>
    public (bool Valid, string? IssuedTo) Verify(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return (false, null);
        try
        {
            // A key is exactly two base64url segments, payload then signature; a third dot or a
            // missing one is rejected before any decoding.
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return (false, null);
            var payload = FromB64Url(parts[0]);
            var sig     = FromB64Url(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            // The signature is checked over the raw payload bytes before the JSON is parsed, so
            // unsigned content is never trusted for its fields.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return (false, null);
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // A valid signature alone is not enough: the product field must equal
            // "cylevio-remote". A missing "to" still counts as valid, with a null holder.
            if (!root.TryGetProperty("p", out var p) || p.GetString() != "cylevio-remote")
                return (false, null);
            return (true, root.TryGetProperty("to", out var to) ? to.GetString() : null);
        }
        catch { return (false, null); }
    }

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. A length of 1 mod 4 is never valid base64, is
        // left as is, and makes FromBase64String throw, which Verify catches.
        s = (s.Length % 4) switch { 2 => s + "==", 3 => s + "=", _ => s };
        return Convert.FromBase64String(s);
    }
}
