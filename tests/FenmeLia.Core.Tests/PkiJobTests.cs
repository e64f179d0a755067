/*
 * Runs end-to-end tests that share one PkiFixture hierarchy through IClassFixture, so every test
 * issues into the same folder and manifest, and leaves from earlier tests remain. For that reason
 * tests find their own leaf by serial or compare against state captured just before acting, rather
 * than relying on totals. The tests cover hierarchy creation, per-profile issuance with exported
 * files, chain verification with EKU and CRL checks, OCSP status and nonce handling, snapshot
 * rollback, vault bundle export and audit ledger reads.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenmeLia.Core;

namespace FenmeLia.Core.Tests;

public sealed class PkiJobTests : IClassFixture<PkiFixture>
{
    private readonly PkiFixture _pki;

    public PkiJobTests(PkiFixture pki)
    {
        _pki = pki;
    }

    [Fact]
    public void InitHierarchy_WritesFourCasWithSealedKeysAndFirstCrls()
    {
        var manifest = _pki.InitialManifest;

        // The test expects four CAs, each with a certificate file and a sealed key file present on
        // disk.
        Assert.Equal(4, manifest.CAs.Count);
        foreach (var ca in manifest.CAs.Values)
        {
            Assert.True(File.Exists(Path.Combine(_pki.PkiDir, ca.CertificateFileRelative)), ca.Slot);
            Assert.True(File.Exists(Path.Combine(_pki.PkiDir, ca.SealedKeyFileRelative)), ca.Slot);
        }

        // Root is left out here: only the three issuing slots are expected to start at CRL number
        // 1 with a crl/<slot-lowercase>.crl file.
        foreach (var slot in new[] { CaSlotKind.CodeSigning, CaSlotKind.InternalTls, CaSlotKind.AgentIdentity })
        {
            Assert.Equal(1, manifest.CAs[slot.ToString()].CrlNumber);
            Assert.True(File.Exists(Path.Combine(_pki.PkiDir, "crl", slot.ToString().ToLowerInvariant() + ".crl")));
        }
    }

    [Theory]
    [InlineData(LeafProfileKind.InternalTls, "svc.alpha.example", "127.0.0.1")]
    [InlineData(LeafProfileKind.CodeSigning)]
    [InlineData(LeafProfileKind.AgentIdentity, "spiffe://alpha.example/agent/worker-1")]
    public void IssueLeafCertificate_WritesFilesAndRecordPerProfile(LeafProfileKind profile, params string[] sans)
    {
        var req = new LeafIssueRequest { Profile = profile, CommonName = "leaf " + profile, Sans = sans.ToList(), KeyBits = 2048 };

        // Passing an output folder and a PFX passphrase makes issuance also write the .cer,
        // .chain.pem and .pfx files checked below.
        var (leaf, record) = PkiHierarchyEngine.IssueLeafCertificate(_pki.PkiDir, PkiFixture.Passphrase, req, _pki.OutDir, "pfx-pass");

        Assert.True(leaf.HasPrivateKey);
        Assert.Equal(profile.ToString(), record.IssuerSlot);
        // Single fails if the serial is missing or appears twice, so this also checks that the
        // record was added exactly once.
        var stored = PkiHierarchyEngine.LoadManifest(_pki.PkiDir).IssuedCertificates.Single(c => c.SerialNumberHex == leaf.SerialNumber);
        Assert.Equal(sans, stored.SubjectAlternativeNames);
        // Exported files are named by lowercase profile, a hyphen and the lowercase serial, for
        // example codesigning-<serial>.
        var baseName = Path.Combine(_pki.OutDir, profile.ToString().ToLowerInvariant() + "-" + leaf.SerialNumber.ToLowerInvariant());
        Assert.Equal(leaf.RawData, File.ReadAllBytes(baseName + ".cer"));
        // Three PEM blocks are expected, one each for the leaf, its issuing CA and the root.
        Assert.Equal(3, Regex.Matches(File.ReadAllText(baseName + ".chain.pem"), "BEGIN CERTIFICATE").Count);
        using var pfx = X509CertificateLoader.LoadPkcs12FromFile(baseName + ".pfx", "pfx-pass");
        Assert.True(pfx.HasPrivateKey);
    }

    [Fact]
    public void VerifyCertificateChain_AcceptsLeafUnderItsIssuingCa()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.InternalTls, "api.beta.example", "api.beta.example");
        using var root = _pki.CaCert(CaSlotKind.Root);
        using var issuer = _pki.CaCert(CaSlotKind.InternalTls);

        var result = PkiHierarchyEngine.VerifyCertificateChain(leaf, root, new[] { issuer }, PkiHierarchyEngine.OidServerAuth);

        Assert.True(result.Valid, result.Reason);
        // Subjects are expected in order from the leaf up to the root.
        Assert.Equal(new[] { leaf.Subject, issuer.Subject, root.Subject }, result.ChainSubjects);
    }

    [Fact]
    public void VerifyCertificateChain_ConfinesEkuToTheIssuingCa()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.CodeSigning, "Build Signer");
        using var root = _pki.CaCert(CaSlotKind.Root);
        using var issuer = _pki.CaCert(CaSlotKind.CodeSigning);

        // A CodeSigning leaf is checked against the server-auth purpose, which the CodeSigning CA
        // is expected to reject.
        var result = PkiHierarchyEngine.VerifyCertificateChain(leaf, root, new[] { issuer }, PkiHierarchyEngine.OidServerAuth);

        Assert.False(result.Valid);
        // An ordinal prefix match ties the failure to the EKU rule and not to some other chain
        // error.
        Assert.Contains(result.Errors, e => e.StartsWith("EKU confinement violation", StringComparison.Ordinal));
    }

    [Fact]
    public void RevokeCertificate_ListsSerialInCrlAndFailsVerification()
    {
        var (leaf, record) = _pki.Issue(LeafProfileKind.CodeSigning, "Retired Signer");

        var revoked = RevocationAndOcspService.RevokeCertificate(_pki.PkiDir, PkiFixture.Passphrase, record.SerialNumberHex, X509RevocationReason.KeyCompromise);

        Assert.True(revoked.Revoked);
        var crl = File.ReadAllBytes(Path.Combine(_pki.PkiDir, "crl", "codesigning.crl"));
        // The leaf serial is normalized before the lookup because the extracted CRL serials are
        // compared in normalized form.
        Assert.Contains(PkiHierarchyEngine.NormalizeSerialHex(leaf.SerialNumber), RevocationAndOcspService.ExtractRevokedSerialsHex(crl));
        using var root = _pki.CaCert(CaSlotKind.Root);
        using var issuer = _pki.CaCert(CaSlotKind.CodeSigning);
        // The CRL bytes, passed as the last argument, are what let verification see the
        // revocation.
        var result = PkiHierarchyEngine.VerifyCertificateChain(leaf, root, new[] { issuer }, PkiHierarchyEngine.OidCodeSigning, crl);
        Assert.False(result.Valid);
        Assert.Contains(result.Errors, e => e.Contains("REVOKED", StringComparison.Ordinal));
    }

    [Fact]
    public void Ocsp_AnswersGoodForLiveLeafAndRevokedForRevokedLeaf()
    {
        var (live, _) = _pki.Issue(LeafProfileKind.AgentIdentity, "agent live", "spiffe://alpha.example/agent/live");
        var (gone, goneRecord) = _pki.Issue(LeafProfileKind.AgentIdentity, "agent gone", "spiffe://alpha.example/agent/gone");
        RevocationAndOcspService.RevokeCertificate(_pki.PkiDir, PkiFixture.Passphrase, goneRecord.SerialNumberHex);
        using var issuer = _pki.CaCert(CaSlotKind.AgentIdentity);

        // Both leaves share the AgentIdentity issuer, and each gets a fresh nonce so its reply is
        // tied to its own request.
        foreach (var (leaf, expected) in new[] { (live, OcspCertStatusKind.Good), (gone, OcspCertStatusKind.Revoked) })
        {
            var nonce = RandomNumberGenerator.GetBytes(16);
            var request = RevocationAndOcspService.BuildOcspRequest(leaf, issuer, nonce);
            var response = RevocationAndOcspService.ProcessOcspRequest(request, _pki.PkiDir, CaSlotKind.AgentIdentity, PkiFixture.Passphrase);

            var check = RevocationAndOcspService.VerifyOcspResponse(response, issuer, nonce);

            Assert.True(check.SignatureValid);
            Assert.True(check.NonceMatched);
            Assert.Equal(expected, check.Status);
            // The response reports the serial in normalized form.
            Assert.Equal(PkiHierarchyEngine.NormalizeSerialHex(leaf.SerialNumber), check.SerialNumberHex);
        }
    }

    [Fact]
    public void Ocsp_AnswersUnknownForAnotherSlotsSerialAndFlagsAnotherNonce()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.CodeSigning, "Tools Signer");
        using var tlsCa = _pki.CaCert(CaSlotKind.InternalTls);
        // The request names the InternalTls CA for a CodeSigning leaf. The InternalTls responder
        // signs a valid reply, but with status Unknown.
        var request = RevocationAndOcspService.BuildOcspRequest(leaf, tlsCa, RandomNumberGenerator.GetBytes(16));
        var response = RevocationAndOcspService.ProcessOcspRequest(request, _pki.PkiDir, CaSlotKind.InternalTls, PkiFixture.Passphrase);

        // A second random nonce, different from the one in the request, is expected to leave
        // NonceMatched false while the signature still verifies.
        var check = RevocationAndOcspService.VerifyOcspResponse(response, tlsCa, RandomNumberGenerator.GetBytes(16));

        Assert.True(check.SignatureValid);
        Assert.Equal(OcspCertStatusKind.Unknown, check.Status);
        Assert.False(check.NonceMatched);
    }

    [Fact]
    public void RollbackToSnapshot_RestoresManifestAndIssuedFiles()
    {
        var manifestPath = Path.Combine(_pki.PkiDir, "pki-manifest.json");
        var manifestBefore = File.ReadAllText(manifestPath);
        // Sorting makes the comparison independent of directory enumeration order.
        var issuedBefore = Directory.GetFiles(Path.Combine(_pki.PkiDir, "issued")).Order().ToArray();
        var snapshot = SealedKeyStore.CreateSnapshot(_pki.PkiDir);
        // Issuing after the snapshot adds a manifest entry and an issued file, both of which the
        // rollback has to undo.
        _pki.Issue(LeafProfileKind.CodeSigning, "After Snapshot");

        SealedKeyStore.RollbackToSnapshot(_pki.PkiDir, snapshot.SnapshotId);

        Assert.Equal(manifestBefore, File.ReadAllText(manifestPath));
        Assert.Equal(issuedBefore, Directory.GetFiles(Path.Combine(_pki.PkiDir, "issued")).Order().ToArray());
    }

    [Fact]
    public void RollbackToSnapshot_RefusesBadIdAndAlteredSnapshotBeforeTouchingState()
    {
        // An id containing a path traversal is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => SealedKeyStore.RollbackToSnapshot(_pki.PkiDir, "../outside"));

        var snapshot = SealedKeyStore.CreateSnapshot(_pki.PkiDir, "altered");
        // Appending one space to the stored manifest copy is enough to make the snapshot fail its
        // integrity check.
        File.AppendAllText(Path.Combine(_pki.PkiDir, ".snapshots", snapshot.SnapshotId, "data", "pki-manifest.json"), " ");
        var manifestPath = Path.Combine(_pki.PkiDir, "pki-manifest.json");
        var live = File.ReadAllText(manifestPath);

        Assert.Throws<CryptographicException>(() => SealedKeyStore.RollbackToSnapshot(_pki.PkiDir, snapshot.SnapshotId));
        // The live manifest is unchanged after the refusal, showing the snapshot is verified
        // before any file is restored.
        Assert.Equal(live, File.ReadAllText(manifestPath));
    }

    [Fact]
    public void ExportBundle_WritesOpenablePkcs12AndEachChainCertificateOnce()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.InternalTls, "vault.gamma.example", "vault.gamma.example");
        using var issuer = _pki.CaCert(CaSlotKind.InternalTls);
        using var root = _pki.CaCert(CaSlotKind.Root);
        var path = Path.Combine(_pki.OutDir, "bundle", "vault.json");

        // The leaf itself is also in the chain list, yet the bundle is expected to hold each
        // certificate only once.
        VaultBundleExporter.WriteBundleFile(path, VaultBundleExporter.ExportBundle(leaf, new[] { leaf, issuer, root }, "bundle-pass"));

        var bundle = JsonSerializer.Deserialize<VaultBundlePayload>(File.ReadAllText(path))!;
        using var pfx = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(bundle.Pkcs12Base64!), "bundle-pass");
        Assert.True(pfx.HasPrivateKey);
        Assert.Equal(leaf.Thumbprint, pfx.Thumbprint);
        // The suggested file name matches the leaf's name plus .pfx.
        Assert.Equal("vault.gamma.example.pfx", bundle.SuggestedFileName);
        Assert.Equal(3, Regex.Matches(bundle.ChainPem, "BEGIN CERTIFICATE").Count);
    }

    [Fact]
    public void ExportBundle_RefusesPrivateKeyWithoutPassphrase()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.CodeSigning, "Bundle Signer");

        // The leaf carries a private key, so exporting it without a passphrase is refused.
        Assert.Throws<ArgumentException>(() => VaultBundleExporter.ExportBundle(leaf));
    }

    [Fact]
    public void AuditLedger_VerifiesChainAndReadsNewestRecordsOldestFirst()
    {
        var (leaf, _) = _pki.Issue(LeafProfileKind.CodeSigning, "Audited Signer");
        var ledger = new WormAuditLedger(_pki.PkiDir);

        var check = ledger.VerifyIntegrity();
        // ReadRecent returns the newest entries, oldest first, and sequence numbers run up to
        // EntryCount. With 10 entries, for example, the Seq values are 9 and 10.
        var recent = ledger.ReadRecent(2);

        Assert.True(check.Valid, check.Error);
        Assert.Equal(new long[] { check.EntryCount - 1, check.EntryCount }, recent.Select(r => r.Seq));
        // The head hash reported by VerifyIntegrity equals the hash of the newest entry.
        Assert.Equal(check.HeadHash, recent[1].Hash);
        // The newest entry belongs to the leaf issued above, so issuance appends to the ledger.
        Assert.Equal(leaf.Subject, recent[1].Subject);
    }
}
