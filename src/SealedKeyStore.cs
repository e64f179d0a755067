/*
 * Encrypts DER private-key bytes under a passphrase and reads them back. PBKDF2-HMAC-SHA512 turns
 * the passphrase and a fresh random salt into a 32-byte AES-GCM key, and the salt, nonce, tag and
 * ciphertext are kept as Base64 fields. The slot name is bound in as associated data, so a blob
 * only decrypts under the slot label it was sealed with. Blobs are written through a temporary
 * file that is then moved into place, with owner-only mode set on non-Windows systems. Snapshots
 * copy every PKI file except the .snapshots tree and .tmp files, with a SHA-256 manifest; rollback
 * checks every hash before it deletes or overwrites live files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenmeLia.Core;

/// <summary>
/// PBKDF2-HMAC-SHA512 -> AES-256-GCM sealing for DER-encoded private keys.
/// </summary>
public static class SealedKeyStore
{
    /// <summary>
    /// SealBytes rejects counts below 10,000, but UnsealBytes uses whatever count the blob records.
    /// </summary>
    public const int DefaultPbkdf2Iterations = 600_000;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The ciphertext has the same length as the input because GCM adds no padding; the 16-byte tag
    /// is stored separately in TagB64.
    /// </summary>
    public static SealedKeyBlob SealBytes(string slot, byte[] plaintextPrivateKeyDer, ReadOnlySpan<byte> passphraseUtf8, int iterations = DefaultPbkdf2Iterations)
    {
        if (plaintextPrivateKeyDer is null || plaintextPrivateKeyDer.Length == 0)
        {
            throw new ArgumentException("Private key payload cannot be empty.", nameof(plaintextPrivateKeyDer));
        }

        if (passphraseUtf8.IsEmpty)
        {
            throw new ArgumentException("CA passphrase cannot be empty.", nameof(passphraseUtf8));
        }

        if (iterations < 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations), "KDF iterations must be >= 10000.");
        }

        // Every call uses a new 32-byte salt and a new 12-byte nonce, so sealing the same key
        // twice gives different blobs, each under its own derived key.
        var salt = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        byte[] key = new byte[32];
        byte[] tag = new byte[16];
        byte[] cipher = new byte[plaintextPrivateKeyDer.Length];
        // The associated data is authenticated but not encrypted. UnsealBytes rebuilds it from
        // blob.Slot, so a changed Slot field in the JSON makes decryption fail.
        byte[] aad = Encoding.UTF8.GetBytes("FENMELIA-KEY-v1:" + slot);

        try
        {
            Rfc2898DeriveBytes.Pbkdf2(passphraseUtf8, salt, key, iterations, HashAlgorithmName.SHA512);
            // The 16-byte tag size must match the length of the tag buffer passed to Encrypt and
            // Decrypt.
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, plaintextPrivateKeyDer, cipher, tag, aad);

            return new SealedKeyBlob
            {
                Version = 1,
                Slot = slot,
                Kdf = "PBKDF2-HMAC-SHA512",
                Iterations = iterations,
                SaltB64 = Convert.ToBase64String(salt),
                NonceB64 = Convert.ToBase64String(nonce),
                TagB64 = Convert.ToBase64String(tag),
                CiphertextB64 = Convert.ToBase64String(cipher),
                SealedUtc = DateTimeOffset.UtcNow
            };
        }
        finally
        {
            // The derived key is wiped even when encryption throws; the caller's plaintext array
            // is left untouched.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// A wrong passphrase, any altered field or a different slot makes Decrypt throw a
    /// CryptographicException. Bad Base64 throws FormatException before the key is derived. The
    /// returned plaintext array belongs to the caller and is not wiped here.
    /// </summary>
    public static byte[] UnsealBytes(SealedKeyBlob blob, ReadOnlySpan<byte> passphraseUtf8)
    {
        ArgumentNullException.ThrowIfNull(blob);
        if (passphraseUtf8.IsEmpty)
        {
            throw new ArgumentException("CA passphrase cannot be empty.", nameof(passphraseUtf8));
        }

        byte[] salt = Convert.FromBase64String(blob.SaltB64);
        byte[] nonce = Convert.FromBase64String(blob.NonceB64);
        byte[] tag = Convert.FromBase64String(blob.TagB64);
        byte[] cipher = Convert.FromBase64String(blob.CiphertextB64);
        byte[] key = new byte[32];
        byte[] plain = new byte[cipher.Length];
        byte[] aad = Encoding.UTF8.GetBytes("FENMELIA-KEY-v1:" + blob.Slot);

        try
        {
            // The iteration count comes from the blob itself, so blobs sealed with any count can
            // still be opened.
            Rfc2898DeriveBytes.Pbkdf2(passphraseUtf8, salt, key, blob.Iterations, HashAlgorithmName.SHA512);
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, plain, aad);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static void WriteSealedBlob(string path, SealedKeyBlob blob)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Readers see either the old file or the complete new one, never a partial write.
        // EnumerateStateFiles skips ".tmp" names, so a leftover temp file never enters a snapshot.
        var tmp = path + ".tmp";
        string json = JsonSerializer.Serialize(blob, JsonOpts);
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        SetOwnerOnlyPermissionsIfUnix(path);
    }

    public static SealedKeyBlob ReadSealedBlob(string path)
    {
        string json = File.ReadAllText(path, Encoding.UTF8);
        // A JSON literal null becomes InvalidDataException. Malformed JSON surfaces as the
        // serializer's own JsonException.
        return JsonSerializer.Deserialize<SealedKeyBlob>(json) ?? throw new InvalidDataException("Invalid sealed key blob JSON: " + path);
    }

    /// <summary>
    /// Best-effort owner-only access on POSIX. No-op on Windows.
    /// </summary>
    public static void SetOwnerOnlyPermissionsIfUnix(string filePath)
    {
        // File.SetUnixFileMode is not supported on Windows, hence the guard; a missing file is
        // skipped without error.
        if (!OperatingSystem.IsWindows() && File.Exists(filePath))
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <param name="snapshotId">
    /// Optional UTC-ms snapshot id. When omitted, uses a fresh timestamp.
    /// </param>
    public static SnapshotInfo CreateSnapshot(string pkiDir, string? snapshotId = null)
    {
        // The default id is a 17-digit UTC timestamp from year to millisecond, so ids sort in time
        // order. Two calls within the same millisecond share a folder and overwrite each other's
        // copies.
        string resolvedId = string.IsNullOrWhiteSpace(snapshotId)
            ? DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff")
            : snapshotId;
        var snapRoot = Path.Combine(pkiDir, ".snapshots", resolvedId);
        var dataRoot = Path.Combine(snapRoot, "data");
        Directory.CreateDirectory(dataRoot);

        // Ordinal sorting gives a stable key order in the manifest JSON, so ManifestSha256 depends
        // only on the paths and contents.
        var manifest = new SortedDictionary<string, string>(StringComparer.Ordinal);

        foreach (var src in EnumerateStateFiles(pkiDir))
        {
            // Separators are normalized to '/' so manifest keys compare equal to the keys built in
            // RollbackToSnapshot on any OS.
            var rel = Path.GetRelativePath(pkiDir, src).Replace('\\', '/');
            var dest = Path.Combine(dataRoot, rel);
            var destDir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            File.Copy(src, dest, overwrite: true);
            // The hash is taken from the copy, so the manifest describes what the snapshot holds
            // even if the source changes afterwards.
            manifest[rel] = Sha256FileHex(dest);
        }

        string manifestJson = JsonSerializer.Serialize(manifest, JsonOpts);
        File.WriteAllText(Path.Combine(snapRoot, "snapshot-manifest.json"), manifestJson, new UTF8Encoding(false));
        // The hash covers exactly the manifest text written to disk, so it equals a SHA-256 of
        // snapshot-manifest.json.
        string manifestHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(manifestJson)));

        return new SnapshotInfo
        {
            SnapshotId = resolvedId,
            CreatedUtc = DateTimeOffset.UtcNow,
            FileCount = manifest.Count,
            ManifestSha256 = manifestHash
        };
    }

    /// <summary>
    /// Restores all state files from the specified snapshot, overwriting current files in the PKI directory.
    /// Removes files that exist in the live PKI directory but are absent from the snapshot.
    /// Verifies integrity of each snapshot file against the manifest before restoring.
    /// </summary>
    public static void RollbackToSnapshot(string pkiDir, string snapshotId)
    {
        // Rejecting "..", '/' and '\' keeps the id a single folder name directly under .snapshots.
        if (string.IsNullOrWhiteSpace(snapshotId) || snapshotId.Contains("..", StringComparison.Ordinal) || snapshotId.Contains('/') || snapshotId.Contains('\\'))
        {
            throw new ArgumentException("Invalid snapshot identifier.", nameof(snapshotId));
        }

        var snapRoot = Path.Combine(pkiDir, ".snapshots", snapshotId);
        var dataRoot = Path.Combine(snapRoot, "data");
        var manifestPath = Path.Combine(snapRoot, "snapshot-manifest.json");
        if (!Directory.Exists(dataRoot) || !File.Exists(manifestPath))
        {
            throw new DirectoryNotFoundException("Snapshot not found: " + snapshotId);
        }

        // Verify all snapshot files before touching the live PKI directory.
        string manifestJson = File.ReadAllText(manifestPath, Encoding.UTF8);
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(manifestJson)
                       ?? throw new InvalidDataException("Corrupt snapshot manifest.");

        foreach (var kvp in manifest)
        {
            var sourcePath = Path.Combine(dataRoot, kvp.Key);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Missing file inside snapshot: " + kvp.Key);
            }

            string actual = Sha256FileHex(sourcePath);
            // The comparison ignores case because manifest values are lowercase hex and the check
            // should also accept uppercase.
            if (!string.Equals(actual, kvp.Value, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("Snapshot integrity verification failed for: " + kvp.Key);
            }
        }

        // Remove live state files absent from the snapshot (e.g. CRL/serial newer than snapshot).
        foreach (var live in EnumerateStateFiles(pkiDir).ToList())
        {
            // The live file list is materialized by ToList before any deletions. Keys match
            // through the dictionary's default ordinal, case-sensitive comparer.
            var rel = Path.GetRelativePath(pkiDir, live).Replace('\\', '/');
            if (!manifest.ContainsKey(rel))
            {
                File.Delete(live);
            }
        }

        // Restore by copying verified files back.
        foreach (var kvp in manifest)
        {
            var sourcePath = Path.Combine(dataRoot, kvp.Key);
            var destPath = Path.Combine(pkiDir, kvp.Key);
            var destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Each file is copied to ".rb.tmp" and then moved, so every live file is replaced in
            // one step.
            var tmpPath = destPath + ".rb.tmp";
            File.Copy(sourcePath, tmpPath, overwrite: true);
            File.Move(tmpPath, destPath, overwrite: true);
        }
    }

    /// <summary>
    /// Iteration is lazy. A missing directory yields nothing, so snapshotting an absent directory
    /// gives an empty manifest.
    /// </summary>
    private static IEnumerable<string> EnumerateStateFiles(string pkiDir)
    {
        if (!Directory.Exists(pkiDir))
        {
            yield break;
        }

        foreach (var file in Directory.EnumerateFiles(pkiDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(pkiDir, file).Replace('\\', '/');
            if (rel.StartsWith(".snapshots/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // This also excludes the ".rb.tmp" files that rollback writes.
            if (rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return file;
        }
    }

    /// <summary>
    /// The file is streamed into SHA-256 and returned as lowercase hex, which is the form the
    /// manifest stores.
    /// </summary>
    public static string Sha256FileHex(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
