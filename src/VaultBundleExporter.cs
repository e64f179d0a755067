/*
 * Packs a certificate into a JSON handoff payload. The payload holds the DER certificate and a PEM
 * text of the leaf followed by its chain certificates. It also holds fingerprint and validity
 * fields and a suggested file name. Only when the certificate carries a private key does it add a
 * password-protected PKCS#12 in Base64.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FenmeLia.Core;

/// <summary>
/// Vault bundle export for desktop handoff (schema fenmelia-vault-bundle-v1).
/// </summary>
public static class VaultBundleExporter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// pfxPassword is required only when leafCert has a private key; otherwise it is ignored and
    /// Pkcs12Base64 stays null.
    /// </summary>
    public static VaultBundlePayload ExportBundle(
        X509Certificate2 leafCert,
        IEnumerable<X509Certificate2>? chainCerts = null,
        string? pfxPassword = null)
    {
        ArgumentNullException.ThrowIfNull(leafCert);

        byte[] cer = leafCert.Export(X509ContentType.Cert);
        var pemBuilder = new StringBuilder();
        pemBuilder.AppendLine(leafCert.ExportCertificatePem());
        if (chainCerts is not null)
        {
            foreach (var c in chainCerts)
            {
                // Matching on thumbprint keeps the leaf from appearing twice when the caller's
                // chain includes it.
                if (!string.Equals(c.Thumbprint, leafCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    pemBuilder.AppendLine(c.ExportCertificatePem());
                }
            }
        }

        string? pfxBase64 = null;
        if (leafCert.HasPrivateKey)
        {
            if (string.IsNullOrEmpty(pfxPassword))
            {
                throw new ArgumentException("A bundle passphrase is required when exporting a private key.", nameof(pfxPassword));
            }

            // The PKCS#12 is protected with AES-256-CBC and SHA-256 over 300,000 rounds.
            byte[] pfx = leafCert.ExportPkcs12(
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 300_000),
                pfxPassword);
            pfxBase64 = Convert.ToBase64String(pfx);
            // The raw PFX bytes are wiped, but the Base64 copy remains in the payload.
            CryptographicOperations.ZeroMemory(pfx);
        }

        string safeName = SanitizeFileName(leafCert.GetNameInfo(X509NameType.SimpleName, false));
        string ext = leafCert.HasPrivateKey ? ".pfx" : ".cer";

        // Sha256Thumbprint hashes the DER bytes, unlike the SHA-1 Thumbprint. Dates are converted
        // to UTC strings and serials are kept in the certificate's hex form.
        return new VaultBundlePayload
        {
            Schema = "fenmelia-vault-bundle-v1",
            EntryTemplateId = "certificate",
            Subject = leafCert.Subject,
            Issuer = leafCert.Issuer,
            SerialNumberHex = leafCert.SerialNumber,
            Sha256Thumbprint = Convert.ToHexStringLower(SHA256.HashData(cer)),
            NotBeforeUtc = leafCert.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'"),
            NotAfterUtc = leafCert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'"),
            SuggestedFileName = (string.IsNullOrEmpty(safeName) ? "certificate" : safeName) + ext,
            CertificateCerBase64 = Convert.ToBase64String(cer),
            ChainPem = pemBuilder.ToString(),
            Pkcs12Base64 = pfxBase64,
            HasPrivateKey = leafCert.HasPrivateKey,
            ExportedUtc = DateTimeOffset.UtcNow
        };
    }

    public static void WriteBundleFile(string outPath, VaultBundlePayload bundle)
    {
        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string json = JsonSerializer.Serialize(bundle, JsonOpts);
        // The file is written directly, with no temp-file step, and then restricted to its owner
        // on non-Windows systems.
        File.WriteAllText(outPath, json, new UTF8Encoding(false));
        SealedKeyStore.SetOwnerOnlyPermissionsIfUnix(outPath);
    }

    /// <summary>
    /// Keeps letters, digits, '-', '_' and '.', turns whitespace into '-' and drops everything
    /// else. For example "My Server: Prod" becomes "My-Server-Prod". A name of only symbols gives
    /// an empty string, and the caller then falls back to "certificate".
    /// </summary>
    private static string SanitizeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "fenmelia-leaf";
        }

        var sb = new StringBuilder(name.Length);
        foreach (char ch in name)
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.')
            {
                sb.Append(ch);
            }
            else if (char.IsWhiteSpace(ch))
            {
                sb.Append('-');
            }
        }

        return sb.ToString().Trim('-', '.');
    }
}
