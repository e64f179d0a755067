/*
 * Builds one CA hierarchy in a fresh temporary folder, with 2048-bit keys and 10,000 KDF
 * iterations, and gives tests helpers to issue leaves and load CA certificates from it; Dispose
 * deletes that folder and its output sibling.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FenmeLia.Core;

namespace FenmeLia.Core.Tests;

/// <summary>One small hierarchy in a temporary folder, shared by the tests of a class.</summary>
public sealed class PkiFixture : IDisposable
{
    public static readonly byte[] Passphrase = Encoding.UTF8.GetBytes("correct horse battery staple");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each fixture instance has its own
    /// folder.
    /// </summary>
    public string PkiDir { get; } = Path.Combine(Path.GetTempPath(), "fenmelia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The output folder sits beside PkiDir, not inside it, so Dispose has to delete it separately.
    /// </summary>
    public string OutDir => PkiDir + "-out";

    public PkiManifest InitialManifest { get; }

    public PkiFixture()
    {
        InitialManifest = PkiHierarchyEngine.InitHierarchy(PkiDir, Passphrase,
            new PkiInitOptions { RootKeyBits = 2048, IntermediateKeyBits = 2048, KdfIterations = 10_000 });
    }

    public (X509Certificate2 Leaf, IssuedCertificateRecord Record) Issue(LeafProfileKind profile, string commonName, params string[] sans)
    {
        var req = new LeafIssueRequest { Profile = profile, CommonName = commonName, Sans = sans.ToList(), KeyBits = 2048 };
        return PkiHierarchyEngine.IssueLeafCertificate(PkiDir, Passphrase, req);
    }

    public X509Certificate2 CaCert(CaSlotKind slot)
    {
        // The manifest is read again from disk on each call rather than taken from
        // InitialManifest.
        return PkiHierarchyEngine.LoadCaPublicCert(PkiDir, PkiHierarchyEngine.LoadManifest(PkiDir), slot);
    }

    public void Dispose()
    {
        foreach (var dir in new[] { PkiDir, OutDir })
        {
            // OutDir exists only after a test writes exports into it, hence the existence check.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }
}
