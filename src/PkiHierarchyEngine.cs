/*
 * Builds and operates a three-tier RSA certificate hierarchy stored under one directory: a
 * self-signed root signs three issuing CAs (code signing, internal TLS, agent identity), and each
 * issuing CA then signs leaf certificates for its matching profile. InitHierarchy must run first,
 * because it writes the certificates, the passphrase-sealed PKCS#8 keys and the JSON manifest that
 * IssueLeafCertificate later loads to find and unseal the issuer. Each issuance appends a record
 * to that manifest and an entry to the audit ledger. VerifyCertificateChain checks any leaf
 * against a supplied root, optional intermediates, an optional required EKU and optional CRL
 * bytes. The manifest file is the shared state between calls.
 */
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FenmeLia.Core;

/// <summary>
/// Three-slot hierarchy: Root -> {CodeSigning, InternalTls, AgentIdentity} issuing CAs; builds X.509v3
/// intermediates/leaves with strict EKU and X.509 Name Constraints, seals PKCS#8 key blobs with a
/// passphrase, and publishes initial X.509 CRLs.
/// </summary>
public static partial class PkiHierarchyEngine
{
    /// <summary>
    /// Extended Key Usage OIDs used both to stamp certificates and as the value a caller passes to
    /// VerifyCertificateChain for EKU confinement.
    /// </summary>
    public const string OidCodeSigning = "1.3.6.1.5.5.7.3.3";
    public const string OidServerAuth = "1.3.6.1.5.5.7.3.1";
    public const string OidClientAuth = "1.3.6.1.5.5.7.3.2";
    /// <summary>
    /// Extension OID under which BuildInternalNameConstraintsExtension stores its DER payload.
    /// </summary>
    public const string OidNameConstraints = "2.5.29.30";

    /// <summary>
    /// Shared by IsSafeInternalDnsOrIp and BuildInternalNameConstraintsExtension, so the SAN check
    /// done at issuance and the constraint embedded in the TLS issuing CA both read from this
    /// single list.
    /// </summary>
    private static readonly string[] AllowedInternalDnsSuffixes =
    {
        "alpha.example",
        "beta.example",
        "gamma.example",
        "delta.example",
        "localhost",
    };

    [System.Text.RegularExpressions.GeneratedRegex("^[a-zA-Z0-9._\\-\\s:/@()]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SafeCommonNameRegex();

    /// <summary>
    /// Defensive validation layer against injection and oversized input.
    /// Rejects control chars, DN metacharacter injection, and enforces a strict allowed character subset.
    /// </summary>
    public static void ValidateSafeTextInput(string label, string value)
    {
        // Null, empty and whitespace-only values all fail here, before the length and character
        // checks run.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{label} cannot be empty.");
        if (value.Length > 180) throw new ArgumentException($"{label} exceeds maximum safe length (180).");
        foreach (char c in value)
        {
            // Comma, equals and plus would let a common name add extra relative distinguished
            // names once it is spliced into the "CN=..., O=..., C=..." subject string; angle
            // brackets, quotes and backslash are the remaining DN escape and quoting characters.
            if (char.IsControl(c) || c is ',' or '=' or ';' or '+' or '<' or '>' or '"' or '\\')
                throw new ArgumentException($"{label} contains disallowed character '{c}' (N-1109 injection guard).");
        }

        // Lowercasing first makes the phrase and interpolation-opener checks below
        // case-insensitive.
        var lower = value.ToLowerInvariant();
        if (lower.Contains("ignore previous", StringComparison.Ordinal) ||
            lower.Contains("system prompt", StringComparison.Ordinal) ||
            lower.Contains("${", StringComparison.Ordinal) ||
            lower.Contains("$(", StringComparison.Ordinal))
        {
            throw new ArgumentException($"{label} rejected by anti-injection filter (N-1109).");
        }

        // Runs after the specific checks so that their more precise error messages are reported
        // first; anything outside the allow-list is rejected here.
        if (!SafeCommonNameRegex().IsMatch(value))
            throw new ArgumentException($"{label} contains unsupported symbols.");
    }

    /// <summary>
    /// Bootstrap the Root certificate plus the three issuing intermediates (CodeSigning, InternalTls,
    /// AgentIdentity). All CA private keys are sealed at rest with the supplied passphrase.
    /// </summary>
    public static PkiManifest InitHierarchy(
        string pkiDir,
        ReadOnlySpan<byte> caPassphraseUtf8,
        PkiInitOptions? options = null)
    {
        // A null options argument falls back to the defaults of PkiInitOptions, which supply key
        // sizes, validity periods, KDF iterations and the actor name.
        options ??= new PkiInitOptions();
        // Creates the directory layout that later steps write into with relative paths: certs for
        // public DER, keys for sealed blobs, crl for revocation lists and issued for leaf
        // certificates.
        Directory.CreateDirectory(pkiDir);
        Directory.CreateDirectory(Path.Combine(pkiDir, "certs"));
        Directory.CreateDirectory(Path.Combine(pkiDir, "keys"));
        Directory.CreateDirectory(Path.Combine(pkiDir, "crl"));
        Directory.CreateDirectory(Path.Combine(pkiDir, "issued"));

        // Backdating notBefore by five minutes keeps the new CAs valid on machines whose clocks
        // run slightly behind. The same instant is shared by the root and all three intermediates.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        var manifest = new PkiManifest { CreatedUtc = DateTimeOffset.UtcNow };

        using var rootRsa = RSA.Create(options.RootKeyBits);
        var rootReq = new CertificateRequest(
            "CN=SYVANIX Sovereign Root CA G1, O=SYVANIX Global Intelligence, C=ES",
            rootRsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // CA=true with a path length of 1 lets the root sign exactly one level of CAs beneath it.
        // The intermediates below declare path length 0, so they cannot sign further CAs.
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 1, true));
        rootReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
        rootReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootReq.PublicKey, critical: false));

        var rootSerial = GenerateSerial();
        // Self-signed: the issuer name equals the subject name, and the signature is made with the
        // root's own key.
        using var rootCert = rootReq.Create(
            rootReq.SubjectName,
            X509SignatureGenerator.CreateForRSA(rootRsa, RSASignaturePadding.Pkcs1),
            notBefore,
            notBefore.AddYears(options.RootValidityYears),
            rootSerial);

        // The root key is sealed and the root's metadata entry written to the manifest object
        // before any intermediate is created. The root certificate itself stays in memory and
        // signs the intermediates directly.
        SaveCaSlot(pkiDir, CaSlotKind.Root, "SYVANIX_Root_CA_G1.cer", "root-ca.key.aead", rootCert, rootRsa, caPassphraseUtf8, options.KdfIterations, manifest);

        CreateAndSaveIntermediate(pkiDir, CaSlotKind.CodeSigning,
            "CN=SYVANIX Code Signing Issuing CA G1, O=SYVANIX Global Intelligence, C=ES",
            "SYVANIX_CodeSigning_CA_G1.cer", "codesign-ca.key.aead", rootCert, rootRsa, notBefore, notBefore.AddYears(options.IntermediateValidityYears), options,
            ext =>
            {
                // Critical EKU restricted to code signing. A relying party that enforces EKU
                // nesting will then refuse TLS or client use of anything this CA signs.
                ext.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidCodeSigning) }, critical: true));
            }, caPassphraseUtf8, manifest);

        CreateAndSaveIntermediate(pkiDir, CaSlotKind.InternalTls,
            "CN=SYVANIX Internal TLS Issuing CA G1, O=SYVANIX Global Intelligence, C=ES",
            "SYVANIX_InternalTLS_CA_G1.cer", "tls-ca.key.aead", rootCert, rootRsa, notBefore, notBefore.AddYears(options.IntermediateValidityYears), options,
            ext =>
            {
                // Server and client authentication are allowed here with a non-critical EKU, and
                // the Name Constraints extension limits the DNS names and IPv4 ranges this CA may
                // certify.
                ext.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidServerAuth), new(OidClientAuth) }, critical: false));
                ext.Add(BuildInternalNameConstraintsExtension());
            }, caPassphraseUtf8, manifest);

        CreateAndSaveIntermediate(pkiDir, CaSlotKind.AgentIdentity,
            "CN=SYVANIX Agent Identity Issuing CA G1, O=SYVANIX Global Intelligence, C=ES",
            "SYVANIX_AgentIdentity_CA_G1.cer", "agent-ca.key.aead", rootCert, rootRsa, notBefore, notBefore.AddYears(options.IntermediateValidityYears), options,
            ext =>
            {
                // Critical EKU carrying both client and server authentication. Leaves from this CA
                // are additionally restricted to spiffe URI SANs, but by IssueLeafCertificate
                // rather than by a certificate extension.
                ext.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidClientAuth), new(OidServerAuth) }, critical: true));
            }, caPassphraseUtf8, manifest);

        // The manifest is saved before CRL publication because PublishCrl receives only the
        // directory and passphrase, so it has to work from what is already on disk.
        SaveManifest(pkiDir, manifest);

        var ledger = new WormAuditLedger(pkiDir);
        ledger.Append("INIT_HIERARCHY", options.Actor, manifest.AuthorityName,
            $"Root={rootCert.SerialNumber}; IssuingCAs=3; KDF={options.KdfIterations}");

        // Publish initial CRL per issuing CA (7-day validity)
        foreach (var slot in new[] { CaSlotKind.CodeSigning, CaSlotKind.InternalTls, CaSlotKind.AgentIdentity })
        {
            // Publishes one CRL for each issuing CA, none for the root, each valid for seven days.
            RevocationAndOcspService.PublishCrl(pkiDir, slot, caPassphraseUtf8, options.Actor, validityDays: 7);
        }

        // The manifest is read back from disk rather than returning the in-memory object, so the
        // caller sees exactly what was persisted after the CRL step.
        return LoadManifest(pkiDir);
    }

    /// <summary>
    /// Issue a leaf certificate from the issuing CA matching the requested profile
    /// (CodeSigning, InternalTls or AgentIdentity).
    /// The returned certificate includes both public and private key material.
    /// </summary>
    public static (X509Certificate2 LeafWithPrivateKey, IssuedCertificateRecord Metadata) IssueLeafCertificate(
        string pkiDir,
        ReadOnlySpan<byte> caPassphraseUtf8,
        LeafIssueRequest req,
        string? outDir = null,
        string? optionalPfxPassphrase = null)
    {
        ArgumentNullException.ThrowIfNull(req);
        // Both the common name and every SAN pass through the generic input filter before any
        // profile-specific rules apply.
        ValidateSafeTextInput("CommonName", req.CommonName);
        foreach (var s in req.Sans)
            ValidateSafeTextInput("SAN", s);

        // Accepts 1 to 3650 days inclusive; for example, 0 or 3651 are rejected, while 3650 gives
        // roughly ten years.
        if (req.ValidityDays <= 0 || req.ValidityDays > 3650)
            throw new ArgumentOutOfRangeException(nameof(req.ValidityDays), "ValidityDays must be between 1 and 3650.");
        if (req.KeyBits < 2048)
            throw new ArgumentOutOfRangeException(nameof(req.KeyBits), "Minimum allowed RSA key size is 2048 bits.");

        // Each leaf profile maps one-to-one onto the issuing CA slot that signs it. Any unlisted
        // enum value throws before any file is touched.
        var slot = req.Profile switch
        {
            LeafProfileKind.CodeSigning => CaSlotKind.CodeSigning,
            LeafProfileKind.InternalTls => CaSlotKind.InternalTls,
            LeafProfileKind.AgentIdentity => CaSlotKind.AgentIdentity,
            _ => throw new ArgumentOutOfRangeException(nameof(req.Profile)),
        };

        if (req.Profile == LeafProfileKind.InternalTls)
        {
            if (req.Sans.Count == 0)
                throw new ArgumentException("InternalTls leaf requires at least one DNS or IP SAN.");
            foreach (var san in req.Sans)
                ValidateInternalTlsSan(san);
        }
        else if (req.Profile == LeafProfileKind.AgentIdentity)
        {
            if (req.Sans.Count == 0)
                throw new ArgumentException("AgentIdentity leaf requires a SPIFFE URI SAN (spiffe://alpha.example/agent/...).");
            foreach (var san in req.Sans)
            {
                // Ordinal prefix match, so the scheme, the host and the path segment must all
                // match exactly, including case.
                if (!san.StartsWith("spiffe://alpha.example/agent/", StringComparison.Ordinal))
                    throw new ArgumentException("Disallowed Agent URI SAN '" + san + "': must start with spiffe://alpha.example/agent/");
            }
        }

        var manifest = LoadManifest(pkiDir);
        // Loads the issuer's public certificate and unseals its private key with the passphrase. A
        // wrong passphrase fails here, before any key generation or file write.
        using var issuerPub = LoadCaPublicCert(pkiDir, manifest, slot);
        using var issuerRsa = LoadCaPrivateKey(pkiDir, manifest, slot, caPassphraseUtf8);
        // CertificateRequest.Create needs an issuer certificate that holds its private key, so the
        // public certificate and the unsealed key are combined here.
        using var issuerWithKey = issuerPub.CopyWithPrivateKey(issuerRsa);

        var leafRsa = RSA.Create(req.KeyBits);
        // Safe to interpolate because ValidateSafeTextInput has already rejected the characters
        // that could add or alter DN components.
        var subject = $"CN={req.CommonName}, O=SYVANIX Global Intelligence, C=ES";
        var csr = new CertificateRequest(
            subject,
            leafRsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Marks the leaf as a non-CA (critical), so it cannot be used to sign further
        // certificates.
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        csr.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(csr.PublicKey, false));
        // Builds the Authority Key Identifier from the issuer certificate's key identifier (true,
        // false selects key id only, without issuer name and serial). This lets path builders pick
        // the right issuer.
        csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuerPub, true, false));

        if (req.Profile == LeafProfileKind.CodeSigning)
        {
            csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
            csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidCodeSigning) }, critical: true));
        }
        else if (req.Profile == LeafProfileKind.InternalTls)
        {
            csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
            csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidServerAuth), new(OidClientAuth) }, critical: false));

            var sanBuilder = new SubjectAlternativeNameBuilder();
            foreach (var san in req.Sans)
            {
                // Each SAN that parses as an IP address becomes an iPAddress entry, and anything
                // else becomes a dNSName. This matches the IP/DNS split the Name Constraints check
                // uses.
                if (IPAddress.TryParse(san, out var ip)) sanBuilder.AddIpAddress(ip);
                else sanBuilder.AddDnsName(san);
            }
            csr.CertificateExtensions.Add(sanBuilder.Build(critical: false));
        }
        else
        {
            csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
            csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(OidClientAuth), new(OidServerAuth) }, critical: true));

            var sanBuilder = new SubjectAlternativeNameBuilder();
            // The URI constructor throws on a SAN that is not an absolute URI. Because the prefix
            // check above already ran, any such SAN still starts with the required spiffe prefix.
            foreach (var san in req.Sans)
                sanBuilder.AddUri(new Uri(san, UriKind.Absolute));
            csr.CertificateExtensions.Add(sanBuilder.Build(critical: false));
        }

        // Two-minute backdating tolerates small clock skew between the issuing machine and relying
        // parties.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-2);
        var serial = GenerateSerial();
        using var leafPublic = csr.Create(issuerWithKey, notBefore, notBefore.AddDays(req.ValidityDays), serial);
        // The returned certificate carries the newly generated private key. The public-only
        // leafPublic is disposed at the end of the method.
        var leafWithKey = leafPublic.CopyWithPrivateKey(leafRsa);

        var serialHex = leafPublic.SerialNumber;
        // The file is named after the uppercase hex serial from SerialNumber, which also becomes
        // SerialNumberHex in the record. The 16 random serial bytes make collisions unlikely.
        var relativePath = $"issued/{serialHex}.cer";
        var fullDir = Path.Combine(pkiDir, relativePath);
        var parentDir = Path.GetDirectoryName(fullDir);
        if (!string.IsNullOrEmpty(parentDir)) Directory.CreateDirectory(parentDir);
        File.WriteAllBytes(fullDir, leafPublic.Export(X509ContentType.Cert));

        // SHA-256 over the DER encoding, stored as lowercase hex; this is distinct from the SHA-1
        // value exposed by the certificate's Thumbprint property.
        var thumbprint = SHA256.HashData(leafPublic.Export(X509ContentType.Cert));
        var record = new IssuedCertificateRecord
        {
            SerialNumberHex = serialHex,
            IssuerSlot = slot.ToString(),
            Profile = req.Profile.ToString(),
            Subject = leafPublic.Subject,
            CommonName = req.CommonName,
            SubjectAlternativeNames = req.Sans.ToList(),
            Sha256Thumbprint = Convert.ToHexStringLower(thumbprint),
            NotBeforeUtc = leafPublic.NotBefore.ToUniversalTime(),
            NotAfterUtc = leafPublic.NotAfter.ToUniversalTime(),
            CertificateFileRelative = relativePath,
        };

        // The certificate file is written before the manifest is updated, and the manifest is
        // persisted before any optional export, so a failure during export still leaves the
        // issuance recorded.
        manifest.IssuedCertificates.Add(record);
        SaveManifest(pkiDir, manifest);

        if (!string.IsNullOrWhiteSpace(outDir))
        {
            Directory.CreateDirectory(outDir);
            // Output files share a prefix built from the lowercase profile name and serial, for
            // example "internaltls-4a1f...".
            var baseTag = $"{req.Profile.ToString().ToLowerInvariant()}-{serialHex.ToLowerInvariant()}";
            File.WriteAllBytes(Path.Combine(outDir, baseTag + ".cer"), leafPublic.Export(X509ContentType.Cert));
            using var rootView = LoadCaPublicCert(pkiDir, manifest, CaSlotKind.Root);
            var chainPem = new StringBuilder();
            // The chain file lists leaf, issuing CA and root in that order, each as a PEM block.
            chainPem.AppendLine(leafPublic.ExportCertificatePem());
            chainPem.AppendLine(issuerPub.ExportCertificatePem());
            chainPem.AppendLine(rootView.ExportCertificatePem());
            File.WriteAllText(Path.Combine(outDir, baseTag + ".chain.pem"), chainPem.ToString(), new UTF8Encoding(false));

            if (!string.IsNullOrEmpty(optionalPfxPassphrase))
            {
                // The PFX is encrypted with AES-256-CBC and a SHA-256 PBKDF with 300,000
                // iterations. It is written only when both outDir and a non-empty passphrase are
                // supplied.
                var pfxBytes = leafWithKey.ExportPkcs12(
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 300_000),
                    optionalPfxPassphrase);
                var pfxPath = Path.Combine(outDir, baseTag + ".pfx");
                File.WriteAllBytes(pfxPath, pfxBytes);
                SealedKeyStore.SetOwnerOnlyPermissionsIfUnix(pfxPath);
                // The exported PKCS#12 buffer is wiped after writing, so the key material does not
                // stay in that managed array.
                CryptographicOperations.ZeroMemory(pfxBytes);
            }
        }

        var ledger = new WormAuditLedger(pkiDir);
        ledger.Append("ISSUE_LEAF", req.Actor, leafPublic.Subject,
            $"Serial={serialHex}; Profile={req.Profile}; Thumb={record.Sha256Thumbprint}");

        return (leafWithKey, record);
    }

    /// <summary>PKIX chain verification with optional EKU confinement and CRL revocation check.</summary>
    public static PkiVerificationResult VerifyCertificateChain(
        X509Certificate2 leaf,
        X509Certificate2 rootCert,
        IEnumerable<X509Certificate2>? intermediateCerts = null,
        string? requiredEkuOid = null,
        byte[]? crlDer = null)
    {
        // The thumbprint is computed over the leaf's raw DER, the same way IssueLeafCertificate
        // computes it, so the two values can be compared directly.
        var result = new PkiVerificationResult
        {
            Subject = leaf.Subject,
            Issuer = leaf.Issuer,
            Sha256Thumbprint = Convert.ToHexStringLower(SHA256.HashData(leaf.RawData)),
        };

        using var chain = new X509Chain();
        // Only the supplied root is trusted; the machine's certificate stores are not consulted as
        // trust anchors.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(rootCert);
        if (intermediateCerts is not null)
        {
            foreach (var im in intermediateCerts) chain.ChainPolicy.ExtraStore.Add(im);
        }
        // Platform revocation fetching is turned off; revocation is checked only against the
        // optional CRL bytes further below.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(requiredEkuOid))
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid(requiredEkuOid));

        // Chain elements are recorded even when the build fails, so a partial chain still shows up
        // in ChainSubjects for diagnostics.
        var ok = chain.Build(leaf);
        foreach (var element in chain.ChainElements) result.ChainSubjects.Add(element.Certificate.Subject);
        if (!ok)
        {
            foreach (var status in chain.ChainStatus)
                result.Errors.Add($"{status.Status}: {status.StatusInformation.Trim()}");
        }

        // Each chain element that has a non-empty EKU extension must list the required OID, and
        // elements with no EKU are skipped. For example, verifying an agent leaf with
        // OidCodeSigning fails at both the leaf and its issuing CA, whose EKUs hold only client
        // and server auth.
        if (!string.IsNullOrWhiteSpace(requiredEkuOid))
        {
            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                var cert = chain.ChainElements[i].Certificate;
                var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                if (eku is null || eku.EnhancedKeyUsages.Count == 0) continue;
                bool matched = false;
                foreach (var oid in eku.EnhancedKeyUsages)
                {
                    if (string.Equals(oid.Value, requiredEkuOid, StringComparison.Ordinal))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    ok = false;
                    result.Errors.Add($"EKU confinement violation at '{cert.Subject}': required {requiredEkuOid}.");
                }
            }
        }

        // A null or empty CRL skips the revocation step.
        if (crlDer is { Length: > 0 })
        {
            var revokedSerials = RevocationAndOcspService.ExtractRevokedSerialsHex(crlDer);
            foreach (var element in chain.ChainElements)
            {
                // Serials are normalized before lookup, so a match depends on the extracted CRL
                // serials being in the same uppercase, separator-free form without leading zeros.
                var serialHex = NormalizeSerialHex(element.Certificate.SerialNumber);
                if (revokedSerials.Contains(serialHex))
                {
                    ok = false;
                    result.Errors.Add($"Certificate serial {serialHex} is REVOKED in CRL.");
                }
            }
        }

        // Valid requires both a successful build and an empty error list, so any EKU or CRL error
        // overrides a successful build.
        result.Valid = ok && result.Errors.Count == 0;
        result.Reason = result.Valid ? "Valid X.509 chain" : string.Join("; ", result.Errors);
        return result;
    }

    public static bool IsSafeInternalDnsOrIp(string san)
    {
        if (IPAddress.TryParse(san, out var ip))
        {
            var bytes = ip.GetAddressBytes();
            if (bytes.Length != 4) return false;
            return bytes[0] == 127 || bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168);
        }

        var s = san.Trim().ToLowerInvariant();
        foreach (var suffix in AllowedInternalDnsSuffixes)
        {
            // The leading dot stops look-alike names from matching: "x.beta.example" matches the
            // suffix "beta.example", but "xbeta.example" does not. The bare suffix itself is
            // accepted through the equality test.
            if (s == suffix || s.EndsWith("." + suffix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Throwing counterpart of IsSafeInternalDnsOrIp, used for every SAN of an InternalTls leaf
    /// before any key is generated.
    /// </summary>
    public static void ValidateInternalTlsSan(string san)
    {
        if (!IsSafeInternalDnsOrIp(san))
        {
            throw new ArgumentException(
                "SAN '" + san + "' is outside InternalTlsCa permitted Name Constraints "
                + "(.alpha.example, .beta.example, .gamma.example, .delta.example, localhost, RFC1918/127.0.0.0/8).");
        }
    }

    private static void CreateAndSaveIntermediate(
        string pkiDir,
        CaSlotKind slot,
        string subjectName,
        string cerFileName,
        string sealedKeyFileName,
        X509Certificate2 rootCert,
        RSA rootKey,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter,
        PkiInitOptions options,
        Action<System.Collections.ObjectModel.Collection<X509Extension>> configureCustomExtensions,
        ReadOnlySpan<byte> caPassphraseUtf8,
        PkiManifest manifest)
    {
        using var rsa = RSA.Create(options.IntermediateKeyBits);
        var csr = new CertificateRequest(
            subjectName,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // CA=true with path length 0, marked critical, so this intermediate may sign only
        // end-entity certificates.
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
        csr.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(csr.PublicKey, false));
        csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(rootCert, true, false));

        // Runs after the common CA extensions, so each slot's callback adds its own EKU and
        // constraints on top of the shared base.
        configureCustomExtensions(csr.CertificateExtensions);

        var serial = GenerateSerial();
        // Signed with the root key under the root's subject name. The intermediate's own key is
        // sealed by SaveCaSlot below and then disposed with the using.
        using var cert = csr.Create(
            rootCert.SubjectName,
            X509SignatureGenerator.CreateForRSA(rootKey, RSASignaturePadding.Pkcs1),
            notBefore,
            notAfter,
            serial);

        SaveCaSlot(pkiDir, slot, cerFileName, sealedKeyFileName, cert, rsa, caPassphraseUtf8, options.KdfIterations, manifest);
    }

    /// <summary>
    /// X.509 Name Constraints: permitted DNS subtrees + loopback/private IP octet blocks,
    /// marked critical (RFC 5280 §4.2.1.10).
    /// </summary>
    private static X509Extension BuildInternalNameConstraintsExtension()
    {
        // DER encoding of NameConstraints as a SEQUENCE holding only permittedSubtrees, implicitly
        // tagged [0]. Each GeneralSubtree is a SEQUENCE with just the base GeneralName, leaving
        // minimum and maximum at their defaults.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            {
                foreach (var suffix in AllowedInternalDnsSuffixes)
                {
                    using (writer.PushSequence())
                    {
                        // dNSName is GeneralName choice [2], an implicitly tagged IA5String
                        // holding the bare suffix.
                        writer.WriteCharacterString(UniversalTagNumber.IA5String, suffix, new Asn1Tag(TagClass.ContextSpecific, 2));
                    }
                }
                var ipBlocks = new[]
                {
                    (new byte[] { 127, 0, 0, 0 }, new byte[] { 255, 0, 0, 0 }),
                    (new byte[] { 10, 0, 0, 0 }, new byte[] { 255, 0, 0, 0 }),
                    (new byte[] { 192, 168, 0, 0 }, new byte[] { 255, 255, 0, 0 }),
                };
                foreach (var (addr, mask) in ipBlocks)
                {
                    using (writer.PushSequence())
                    {
                        var combo = new byte[8];
                        addr.CopyTo(combo, 0);
                        mask.CopyTo(combo, 4);
                        writer.WriteOctetString(combo, new Asn1Tag(TagClass.ContextSpecific, 7));
                    }
                }
            }
        }
        return new X509Extension(OidNameConstraints, writer.Encode(), critical: true);
    }

    private static void SaveCaSlot(
        string pkiDir,
        CaSlotKind slot,
        string cerFileName,
        string sealedKeyFileName,
        X509Certificate2 cert,
        RSA rsa,
        ReadOnlySpan<byte> passphraseUtf8,
        int iterations,
        PkiManifest manifest)
    {
        // Paths are stored relative to pkiDir, so later loads resolve them against whatever
        // directory is passed in.
        var certRelative = "certs/" + cerFileName;
        var keyRelative = "keys/" + sealedKeyFileName;

        var certDer = cert.Export(X509ContentType.Cert);
        File.WriteAllBytes(Path.Combine(pkiDir, certRelative), certDer);

        var pkcs8 = rsa.ExportPkcs8PrivateKey();
        try
        {
            // The slot name is passed to SealBytes along with the plaintext, passphrase and KDF
            // iteration count.
            var blob = SealedKeyStore.SealBytes(slot.ToString(), pkcs8, passphraseUtf8, iterations);
            SealedKeyStore.WriteSealedBlob(Path.Combine(pkiDir, keyRelative), blob);
        }
        finally
        {
            // The plaintext PKCS#8 buffer is wiped whether sealing and writing succeed or throw.
            CryptographicOperations.ZeroMemory(pkcs8);
        }

        // Keyed by slot name, so calling this again for the same slot replaces the previous entry.
        // The CRL number starts at 0.
        manifest.CAs[slot.ToString()] = new CaSlotMetadata
        {
            Slot = slot.ToString(),
            Subject = cert.Subject,
            SerialNumberHex = cert.SerialNumber,
            Sha256Thumbprint = Convert.ToHexStringLower(SHA256.HashData(certDer)),
            NotBeforeUtc = cert.NotBefore.ToUniversalTime(),
            NotAfterUtc = cert.NotAfter.ToUniversalTime(),
            CertificateFileRelative = certRelative,
            SealedKeyFileRelative = keyRelative,
            CrlNumber = 0,
        };
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static PkiManifest LoadManifest(string pkiDir)
    {
        var path = Path.Combine(pkiDir, "pki-manifest.json");
        if (!File.Exists(path))
            throw new FileNotFoundException("PKI manifest not found at " + path);

        var json = File.ReadAllText(path, Encoding.UTF8);
        // A missing file throws FileNotFoundException; JSON that deserializes to null throws
        // InvalidDataException.
        return JsonSerializer.Deserialize<PkiManifest>(json) ?? throw new InvalidDataException("Corrupt pki-manifest.json");
    }

    public static void SaveManifest(string pkiDir, PkiManifest manifest)
    {
        var path = Path.Combine(pkiDir, "pki-manifest.json");
        var tmp = path + ".tmp";
        // The manifest is written to a temporary file first and then moved over the real one, so a
        // failed write leaves the previous manifest untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, JsonOpts), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    public static X509Certificate2 LoadCaPublicCert(string pkiDir, PkiManifest manifest, CaSlotKind slot)
    {
        var meta = manifest.CAs[slot.ToString()];
        return X509CertificateLoader.LoadCertificateFromFile(Path.Combine(pkiDir, meta.CertificateFileRelative));
    }

    /// <summary>
    /// Reads the sealed blob named in the manifest, unseals it with the passphrase and imports the
    /// PKCS#8 key. The caller owns, and must dispose, the returned RSA.
    /// </summary>
    public static RSA LoadCaPrivateKey(string pkiDir, PkiManifest manifest, CaSlotKind slot, ReadOnlySpan<byte> passphraseUtf8)
    {
        var meta = manifest.CAs[slot.ToString()];
        var blob = SealedKeyStore.ReadSealedBlob(Path.Combine(pkiDir, meta.SealedKeyFileRelative));
        var pkcs8 = SealedKeyStore.UnsealBytes(blob, passphraseUtf8);
        try
        {
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            return rsa;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>PKIX-compatible non-negative serial, high bit cleared</summary>
    public static byte[] GenerateSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the DER INTEGER positive, and setting the 0x40 bit makes the
        // first byte non-zero, so the serial always encodes as exactly 16 bytes with no padding
        // byte and no trimming.
        serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
        return serial;
    }

    /// <summary>
    /// Normalize a certificate serial to the canonical CRL-compare form:
    /// uppercase hexadecimal with separators and leading zeros stripped.
    /// </summary>
    public static string NormalizeSerialHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
        // For example, "00:1a:2B" becomes "1A2B", an all-zero input such as "000" becomes "0", and
        // null or whitespace input becomes an empty string.
        var upper = hex.Replace(":", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .TrimStart('0')
            .ToUpperInvariant();
        return upper.Length == 0 ? "0" : upper;
    }
}
