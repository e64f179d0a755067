/*
 * Runs a five-step check against one PKI folder. It first creates the hierarchy when the folder
 * has no pki-manifest.json, or loads it otherwise. It then issues an InternalTls leaf for the
 * given name and verifies that leaf's chain through the root and InternalTls CAs for server
 * authentication. Next it sends an OCSP request and checks the reply, and last it verifies the
 * audit ledger. One passphrase read from standard input serves creation, issuance and OCSP
 * signing. The exit code is 0 on success, 1 when one of the caught exception types occurs, and 2
 * when the folder argument is missing.
 */
using System.Security.Cryptography;
using System.Text;
using FenmeLia.Core;

// Usage: dotnet run --project examples/QuickStart -- <pki-folder> [name]
// The CA passphrase is read from one line of standard input.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: QuickStart <pki-folder> [name]  (CA passphrase on standard input)");
    return 2;
}

string pkiDir = args[0];
string name = args.Length > 1 ? args[1] : "localhost";
// A null from ReadLine, at end of input, becomes an empty string before encoding, so the
// passphrase array is never null.
byte[] passphrase = Encoding.UTF8.GetBytes(Console.ReadLine() ?? string.Empty);

try
{
    PkiManifest manifest;
    // The manifest file decides between creating and reusing, so a second run against the same
    // folder issues one more leaf into the existing hierarchy.
    if (!File.Exists(Path.Combine(pkiDir, "pki-manifest.json")))
    {
        manifest = PkiHierarchyEngine.InitHierarchy(pkiDir, passphrase);
        Console.WriteLine($"1. Hierarchy created: {manifest.CAs.Count} CAs in {pkiDir}");
    }
    else
    {
        manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        Console.WriteLine($"1. Hierarchy loaded: {manifest.CAs.Count} CAs, {manifest.IssuedCertificates.Count} leaves issued");
    }

    var request = new LeafIssueRequest { Profile = LeafProfileKind.InternalTls, CommonName = name, Sans = { name } };
    var (leaf, record) = PkiHierarchyEngine.IssueLeafCertificate(pkiDir, passphrase, request);
    Console.WriteLine($"2. Issued InternalTls leaf for {name}: serial {record.SerialNumberHex}");

    using var root = PkiHierarchyEngine.LoadCaPublicCert(pkiDir, manifest, CaSlotKind.Root);
    using var issuer = PkiHierarchyEngine.LoadCaPublicCert(pkiDir, manifest, CaSlotKind.InternalTls);
    // Only the InternalTls CA is passed as an intermediate, because that slot signs InternalTls
    // leaves.
    var verification = PkiHierarchyEngine.VerifyCertificateChain(leaf, root, new[] { issuer }, PkiHierarchyEngine.OidServerAuth);
    Console.WriteLine($"3. Chain: Valid={verification.Valid} ({verification.Reason})");

    // The same 16-byte nonce goes into the request and into the verification, so the reply can be
    // matched to this request.
    var nonce = RandomNumberGenerator.GetBytes(16);
    var ocspRequest = RevocationAndOcspService.BuildOcspRequest(leaf, issuer, nonce);
    var ocspResponse = RevocationAndOcspService.ProcessOcspRequest(ocspRequest, pkiDir, CaSlotKind.InternalTls, passphrase);
    var ocsp = RevocationAndOcspService.VerifyOcspResponse(ocspResponse, issuer, nonce);
    Console.WriteLine($"4. OCSP: {ocsp.Status} ({ocsp.Reason})");

    var audit = new WormAuditLedger(pkiDir).VerifyIntegrity();
    Console.WriteLine($"5. Audit ledger: Valid={audit.Valid}, {audit.EntryCount} entries");
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or CryptographicException or IOException)
{
    // Only ArgumentException, CryptographicException and IOException are caught; any other
    // exception escapes the top-level statements.
    Console.Error.WriteLine("Refused: " + ex.Message);
    return 1;
}
