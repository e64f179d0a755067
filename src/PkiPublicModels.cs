/*
 * Declares the plain data types that the PKI code passes around: a manifest of CA slots and issued
 * certificates, inputs for creating CAs and leaf certificates, result objects for PE, OCSP, chain
 * and audit checks, and records for sealed keys, audit entries, snapshots and exported bundles.
 * None of the types holds logic. Each exposes public get/set properties. String properties not
 * marked nullable start with a value, usually empty, so readers get no nulls from them.
 * Pkcs12Base64 and RevokedUtc are the only members that express absence with null.
 */
using System.Security.Cryptography.X509Certificates;

namespace FenmeLia.Core;

public sealed class PkiManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string AuthorityName { get; set; } = "SYVANIX Global Intelligence Sovereign PKI";
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// Slot keys compare ordinally and ignore case, so "Root" and "root" reach the same entry. The
    /// indexer overwrites such a duplicate, while Add throws on it.
    /// </summary>
    public Dictionary<string, CaSlotMetadata> CAs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<IssuedCertificateRecord> IssuedCertificates { get; set; } = new();
}

public sealed class PkiInitOptions
{
    public int RootKeyBits { get; set; } = 4096;
    public int IntermediateKeyBits { get; set; } = 3072;
    /// <summary>
    /// The default follows SealedKeyStore.DefaultPbkdf2Iterations, so changing that constant also
    /// changes the default here.
    /// </summary>
    public int KdfIterations { get; set; } = SealedKeyStore.DefaultPbkdf2Iterations;
    /// <summary>
    /// By default the root is valid for 20 years and the intermediate for 10, so the root outlives
    /// the intermediate it would sign.
    /// </summary>
    public int RootValidityYears { get; set; } = 20;
    public int IntermediateValidityYears { get; set; } = 10;
    public string Actor { get; set; } = "fenmelia-operator";
}

public sealed class LeafIssueRequest
{
    public LeafProfileKind Profile { get; set; }
    public string CommonName { get; set; } = string.Empty;
    public List<string> Sans { get; set; } = new();
    /// <summary>
    /// A leaf defaults to 365 days and 3072-bit keys, the same size as the intermediate default.
    /// </summary>
    public int ValidityDays { get; set; } = 365;
    public int KeyBits { get; set; } = 3072;
    public string Actor { get; set; } = "fenmelia-operator";
}

/// <summary>
/// Valid is a separate flag from SignatureValid, DigestMatches, ChainValid and HasCodeSigningEku,
/// and nothing here derives it from them. Whoever fills the result must set it directly.
/// </summary>
public sealed class PeVerificationResult
{
    public bool Valid { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string PeDigestSha256Hex { get; set; } = string.Empty;
    public string EmbeddedDigestSha256Hex { get; set; } = string.Empty;
    public bool SignatureValid { get; set; }
    public bool DigestMatches { get; set; }
    public bool ChainValid { get; set; }
    public bool HasCodeSigningEku { get; set; }
    public string SignerSubject { get; set; } = string.Empty;
    public string SignerThumbprint { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

public sealed class OcspCheckResult
{
    public bool SignatureValid { get; set; }
    /// <summary>
    /// Status starts as Unknown and stays that way unless a checked response sets it.
    /// </summary>
    public OcspCertStatusKind Status { get; set; } = OcspCertStatusKind.Unknown;
    public bool NonceMatched { get; set; }
    public DateTimeOffset ProducedAtUtc { get; set; }
    public string SerialNumberHex { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

public sealed class VaultBundlePayload
{
    /// <summary>
    /// Schema and EntryTemplateId come preset with fixed tags, so an exported payload carries them
    /// unless they are overwritten.
    /// </summary>
    public string Schema { get; set; } = "fenmelia-vault-bundle-v1";
    public string EntryTemplateId { get; set; } = "certificate";
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string SerialNumberHex { get; set; } = string.Empty;
    public string Sha256Thumbprint { get; set; } = string.Empty;
    public string NotBeforeUtc { get; set; } = string.Empty;
    public string NotAfterUtc { get; set; } = string.Empty;
    public string SuggestedFileName { get; set; } = string.Empty;
    public string CertificateCerBase64 { get; set; } = string.Empty;
    public string ChainPem { get; set; } = string.Empty;
    /// <summary>
    /// Pkcs12Base64 is null unless a PKCS#12 export is attached. HasPrivateKey is a separate flag,
    /// and nothing here keeps the two in step.
    /// </summary>
    public string? Pkcs12Base64 { get; set; }
    public bool HasPrivateKey { get; set; }
    public DateTimeOffset ExportedUtc { get; set; }
}

public sealed class AuditVerificationResult
{
    public bool Valid { get; set; }
    public int EntryCount { get; set; }
    public string HeadHash { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public sealed class SnapshotInfo
{
    public string SnapshotId { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; }
    public string ManifestSha256 { get; set; } = string.Empty;
    public int FileCount { get; set; }
}

public sealed class CaSlotMetadata
{
    public string Slot { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string SerialNumberHex { get; set; } = string.Empty;
    public string Sha256Thumbprint { get; set; } = string.Empty;
    public DateTimeOffset NotBeforeUtc { get; set; }
    public DateTimeOffset NotAfterUtc { get; set; }
    public string CertificateFileRelative { get; set; } = string.Empty;
    public string SealedKeyFileRelative { get; set; } = string.Empty;
    /// <summary>
    /// CrlNumber is a long that starts at zero for a new slot.
    /// </summary>
    public long CrlNumber { get; set; }
}

public sealed class IssuedCertificateRecord
{
    public string SerialNumberHex { get; set; } = string.Empty;
    public string IssuerSlot { get; set; } = string.Empty;
    public string Profile { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string CommonName { get; set; } = string.Empty;
    public List<string> SubjectAlternativeNames { get; set; } = new();
    public string Sha256Thumbprint { get; set; } = string.Empty;
    public DateTimeOffset NotBeforeUtc { get; set; }
    public DateTimeOffset NotAfterUtc { get; set; }
    public string CertificateFileRelative { get; set; } = string.Empty;
    /// <summary>
    /// Revoked, RevokedUtc and RevocationReason are independent properties. RevokedUtc stays null
    /// and the reason stays empty until they are set.
    /// </summary>
    public bool Revoked { get; set; }
    public DateTimeOffset? RevokedUtc { get; set; }
    public string RevocationReason { get; set; } = string.Empty;
}

public sealed class PkiVerificationResult
{
    public bool Valid { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Sha256Thumbprint { get; set; } = string.Empty;
    public List<string> ChainSubjects { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Salt, nonce, tag and ciphertext are held as Base64 strings. Each blob stores its own Kdf name
/// and Iterations count instead of taking them from options.
/// </summary>
public sealed class SealedKeyBlob
{
    public int Version { get; set; }
    public string Slot { get; set; } = string.Empty;
    public string Kdf { get; set; } = string.Empty;
    public int Iterations { get; set; }
    public string SaltB64 { get; set; } = string.Empty;
    public string NonceB64 { get; set; } = string.Empty;
    public string TagB64 { get; set; } = string.Empty;
    public string CiphertextB64 { get; set; } = string.Empty;
    public DateTimeOffset SealedUtc { get; set; }
}

public sealed class AuditRecord
{
    /// <summary>
    /// Seq is a long. PrevHash and Hash are plain strings that nothing in this type computes or
    /// checks.
    /// </summary>
    public long Seq { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string PrevHash { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
}
