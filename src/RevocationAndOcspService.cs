/*
 * Revokes certificates recorded in the PKI manifest, publishes a signed CRL for each CA slot, and
 * handles both sides of OCSP: building a request, answering one from manifest state, and checking
 * a response. RevokeCertificate marks the manifest record, saves it, writes an audit entry, then
 * calls PublishCrl, which reloads the manifest, bumps the slot's CRL number, signs and writes the
 * CRL, and saves again. The OCSP methods deal with a single CertID whose issuer name and key are
 * hashed with SHA-1, and they carry a nonce extension when one is present. The parsing methods
 * walk DER by hand with AsnReader, skipping optional fields by peeking at their tags.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FenmeLia.Core;

public static class RevocationAndOcspService
{
    /// <summary>
    /// The OCSP basic response type, OCSP nonce extension, SHA-1, SHA-256 and
    /// sha256WithRSAEncryption object identifiers, written into and compared against the DER
    /// structures below.
    /// </summary>
    public const string OidOcspBasic = "1.3.6.1.5.5.7.48.1.1";
    public const string OidOcspNonce = "1.3.6.1.5.5.7.48.1.2";
    public const string OidSha1 = "1.3.14.3.2.26";
    public const string OidSha256 = "2.16.840.1.101.3.4.2.1";
    public const string OidRsaSha256 = "1.2.840.113549.1.1.11";

    /// <summary>
    /// Finds the record by comparing both serials after PkiHierarchyEngine.NormalizeSerialHex, so
    /// the first matching record is the one revoked. Throws KeyNotFoundException when no record
    /// matches, before anything is changed.
    /// </summary>
    public static IssuedCertificateRecord RevokeCertificate(
        string pkiDir, 
        ReadOnlySpan<byte> caPassphraseUtf8, 
        string serialNumberHex, 
        X509RevocationReason reason = X509RevocationReason.CessationOfOperation,
        string actor = "fenmelia-operator")
    {
        var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        string targetNorm = PkiHierarchyEngine.NormalizeSerialHex(serialNumberHex);

        var issuedRecord = manifest.IssuedCertificates
            .FirstOrDefault(c => PkiHierarchyEngine.NormalizeSerialHex(c.SerialNumberHex) == targetNorm);

        if (issuedRecord == null)
        {
            throw new KeyNotFoundException($"Certificate serial {serialNumberHex} not found in manifest.");
        }

        // The manifest is saved before the CRL is published so PublishCrl, which reloads it, sees
        // this revocation. A repeated call keeps the first revocation time.
        issuedRecord.Revoked = true;
        issuedRecord.RevokedUtc ??= DateTimeOffset.UtcNow;
        // Unlike the time, the reason is replaced on every call, so a repeated revocation records
        // the latest reason.
        issuedRecord.RevocationReason = reason.ToString();

        PkiHierarchyEngine.SaveManifest(pkiDir, manifest);

        // The audit entry is written as soon as the revocation is stored, so it is there even if
        // CRL publication throws.
        var wormAudit = new WormAuditLedger(pkiDir);
        wormAudit.Append("REVOKE_CERT", actor, issuedRecord.Subject, $"Serial={issuedRecord.SerialNumberHex}; Reason={reason}");

        // Parsed case-insensitively; an IssuerSlot that names no CaSlotKind throws here, after the
        // manifest and audit entry have already been written.
        var issuerSlot = Enum.Parse<CaSlotKind>(issuedRecord.IssuerSlot, true);
        
        // Publish updated CRL immediately
        PublishCrl(pkiDir, issuerSlot, caPassphraseUtf8, actor);

        return issuedRecord;
    }

    /// <summary>
    /// The manifest is reloaded here, so revocations saved by callers are included. The incremented
    /// CRL number only persists if signing and the file write succeed, because the manifest is
    /// saved after them. nextUpdate is now plus validityDays, seven days by default.
    /// </summary>
    public static byte[] PublishCrl(string pkiDir, CaSlotKind caSlot, ReadOnlySpan<byte> caPassphraseUtf8, string actor = "fenmelia-operator", int validityDays = 7)
    {
        var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        var caMeta = manifest.CAs[caSlot.ToString()];
        caMeta.CrlNumber++;

        var crlBuilder = new CertificateRevocationListBuilder();

        // Add revoked certificate entries for this specific CA slot
        foreach (var cert in manifest.IssuedCertificates.Where(c => c.Revoked && string.Equals(c.IssuerSlot, caSlot.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            // The stored hex is decoded as written, so it must have an even number of hex digits
            // or FromHexString throws.
            var serialBytes = Convert.FromHexString(cert.SerialNumberHex);
            // RevokeCertificate stores the enum name, which parses back here; any other text
            // becomes Unspecified.
            var revReason = Enum.TryParse<X509RevocationReason>(cert.RevocationReason, out var parsed) ? parsed : X509RevocationReason.Unspecified;

            // A record with no RevokedUtc is listed as revoked at publication time.
            crlBuilder.AddEntry(serialBytes, cert.RevokedUtc ?? DateTimeOffset.UtcNow, revReason);
        }

        using var caPublicCert = PkiHierarchyEngine.LoadCaPublicCert(pkiDir, manifest, caSlot);
        using var signingPrivateKey = PkiHierarchyEngine.LoadCaPrivateKey(pkiDir, manifest, caSlot, caPassphraseUtf8);
        
        // Attach the RSA private key to the CA certificate for signing
        using var caCertWithKey = caPublicCert.CopyWithPrivateKey(signingPrivateKey);

        DateTimeOffset nextUpdate = DateTimeOffset.UtcNow.AddDays(validityDays);
        // The CRL number is the incremented value, so a slot whose stored number was 4 publishes
        // CRL number 5.
        byte[] crlBytes = crlBuilder.Build(caCertWithKey, 
            new BigInteger(caMeta.CrlNumber), 
            nextUpdate, 
            HashAlgorithmName.SHA256, 
            RSASignaturePadding.Pkcs1);

        // The slot name is lowercased for the file name, giving crl/<slot>.crl; the crl directory
        // must already exist.
        string crlPath = Path.Combine(pkiDir, "crl", $"{caSlot.ToString().ToLowerInvariant()}.crl");
        string tmpPath = crlPath + ".tmp";
        // Writing to a temporary file and then moving it over the target means the published path
        // holds either the old or the new complete CRL.
        File.WriteAllBytes(tmpPath, crlBytes);
        File.Move(tmpPath, crlPath, true);

        PkiHierarchyEngine.SaveManifest(pkiDir, manifest);

        // Log publication to WORM store
        new WormAuditLedger(pkiDir).Append("PUBLISH_CRL", actor, caMeta.Subject, $"CA={caSlot}; CrlNumber={caMeta.CrlNumber}; Bytes={crlBytes.Length}");

        return crlBytes;
    }

    /// <summary>
    /// Parses a DER X509 CRL to extract its revoked serials (hexadecimal normalized).
    /// </summary>
    public static HashSet<string> ExtractRevokedSerialsHex(byte[] crlDer)
    {
        // Case-insensitive, so duplicate serials collapse to one entry whatever their hex case.
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reader = new AsnReader(crlDer, AsnEncodingRules.DER);
        
        var crlSequence = reader.ReadSequence();
        var tbsCertList = crlSequence.ReadSequence();

        // The version INTEGER appears only in v2 CRLs, so its presence is decided by the tag.
        if (tbsCertList.HasData && tbsCertList.PeekTag() == Asn1Tag.Integer)
        {
            tbsCertList.ReadInteger(); // Skip version
        }

        tbsCertList.ReadSequence(); // Signature Algorithm
        tbsCertList.ReadSequence(); // Issuer Name
        tbsCertList.ReadEncodedValue(); // ThisUpdate (UTCTime or GeneralizedTime)
        
        if (tbsCertList.HasData)
        {
            // nextUpdate is optional; it is recognised by being either of the two time types.
            if (tbsCertList.PeekTag() == Asn1Tag.UtcTime || tbsCertList.PeekTag() == Asn1Tag.GeneralizedTime)
            {
                tbsCertList.ReadEncodedValue(); // NextUpdate
            }
        }

        // Only revokedCertificates uses a universal SEQUENCE tag here; the crlExtensions field is
        // context tag [0], so it is never read as the list.
        if (tbsCertList.HasData && tbsCertList.PeekTag() == Asn1Tag.Sequence)
        {
            var revokedListSequence = tbsCertList.ReadSequence();
            while (revokedListSequence.HasData)
            {
                var revokedCert = revokedListSequence.ReadSequence();
                // The raw INTEGER content bytes are used, so a serial whose high bit is set
                // carries a leading 00, e.g. 0x80 reads as "0080" before normalization.
                var serialBytes = revokedCert.ReadIntegerBytes();
                normalized.Add(PkiHierarchyEngine.NormalizeSerialHex(Convert.ToHexString(serialBytes.Span)));
            }
        }

        return normalized;
    }

    /// <summary>
    /// Builds an RFC 6960 OCSP Request (DER) for a single certificate, with an
    /// optional nonce request extension.
    /// </summary>
    public static byte[] BuildOcspRequest(X509Certificate2 subjectCert, X509Certificate2 issuerCert, byte[]? nonce = null)
    {
        var issuerNameHash = SHA1.HashData(issuerCert.SubjectName.RawData);
        var issuerKeyHash = SHA1.HashData(issuerCert.PublicKey.EncodedKeyValue.RawData);
        // SerialNumber gives the serial's DER content bytes as hex, so writing them back as an
        // INTEGER reproduces the certificate's encoding.
        var serialNumberBytes = Convert.FromHexString(subjectCert.SerialNumber);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        
        using (writer.PushSequence()) // OCSPRequest
        {
            using (writer.PushSequence()) // TBSRequest
            {
                // requestList (SEQUENCE OF Request)
                using (writer.PushSequence()) // requestList
                {
                    using (writer.PushSequence()) // Request
                    {
                        // reqCert (CertID)
                        using (writer.PushSequence()) // CertID
                        {
                            WriteAlgId(writer, OidSha1);
                            writer.WriteOctetString(issuerNameHash);
                            writer.WriteOctetString(issuerKeyHash);
                            writer.WriteInteger(serialNumberBytes);
                        }
                    }
                }

                // A null or empty nonce leaves out requestExtensions entirely.
                if (nonce != null && nonce.Length > 0)
                {
                    // requestExtensions is [2] EXPLICIT; the extension omits the critical flag,
                    // and its extnValue is an OCTET STRING wrapping a DER OCTET STRING that holds
                    // the nonce.
                    using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: true))) // requestExtensions
                    {
                        using (writer.PushSequence()) // Extensions
                        {
                            using (writer.PushSequence()) // Extension
                            {
                                writer.WriteObjectIdentifier(OidOcspNonce);
                                var nonceOctet = new AsnWriter(AsnEncodingRules.DER);
                                nonceOctet.WriteOctetString(nonce);
                                writer.WriteOctetString(nonceOctet.Encode());
                            }
                        }
                    }
                }
            }
        }
        return writer.Encode();
    }

    /// <summary>
    /// Processes a DER OCSP request against the local PKI state and generates a signed BasicOCSPResponse.
    /// </summary>
    public static byte[] ProcessOcspRequest(byte[] ocspRequestDer, string pkiDir, CaSlotKind responderSlot, ReadOnlySpan<byte> caPassphraseUtf8)
    {
        var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        using var responderCert = PkiHierarchyEngine.LoadCaPublicCert(pkiDir, manifest, responderSlot);
        using var responderKey = PkiHierarchyEngine.LoadCaPrivateKey(pkiDir, manifest, responderSlot, caPassphraseUtf8);

        return ProcessOcspRequest(ocspRequestDer, manifest, responderSlot, responderCert, responderKey);
    }

    /// <summary>
    /// Only the first Request in requestList is read; any further requests, per-request extensions
    /// and trailing request fields are not read. A request that fails to parse throws rather than
    /// producing an error response status.
    /// </summary>
    public static byte[] ProcessOcspRequest(byte[] ocspRequestDer, PkiManifest manifest, CaSlotKind responderSlot, X509Certificate2 responderCert, RSA responderKey)
    {
        var reader = new AsnReader(ocspRequestDer, AsnEncodingRules.DER);
        var ocspRequestSeq = reader.ReadSequence();
        var tbsRequestSeq = ocspRequestSeq.ReadSequence();
        
        // Version (explicit context tag [0]) - optional
        if (tbsRequestSeq.HasData)
        {
            var tag = tbsRequestSeq.PeekTag();
            // version is [0] EXPLICIT and optional, so it is skipped only when that tag is next.
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                tbsRequestSeq.ReadEncodedValue();
            }
        }
        
        // requestorName (context tag [1]) - optional
        if (tbsRequestSeq.HasData)
        {
            var tag = tbsRequestSeq.PeekTag();
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
            {
                tbsRequestSeq.ReadEncodedValue();
            }
        }

        var requestList = tbsRequestSeq.ReadSequence();
        var singleRequest = requestList.ReadSequence();
        var reqCert = singleRequest.ReadSequence();

        // The hash algorithm is kept as raw encoded bytes so the response CertID echoes it
        // unchanged.
        var hashAlg = reqCert.ReadEncodedValue();
        ReadOnlyMemory<byte> issuerNameHashBytes = reqCert.ReadOctetString();
        ReadOnlyMemory<byte> issuerKeyHashBytes = reqCert.ReadOctetString();
        var serialBytes = reqCert.ReadIntegerBytes();

        // The normalized serial is used for the manifest lookup, while the raw bytes are echoed in
        // the response.
        string reqSerialHex = PkiHierarchyEngine.NormalizeSerialHex(Convert.ToHexString(serialBytes.Span));

        // Extract Nonce Extension if present
        byte[]? nonce = null;
        if (tbsRequestSeq.HasData)
        {
            var tag = tbsRequestSeq.PeekTag();
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 2, true)))
            {
                var requestExtensions = tbsRequestSeq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 2, true));
                var extensions = requestExtensions.ReadSequence();
                while (extensions.HasData)
                {
                    var ext = extensions.ReadSequence();
                    string extOid = ext.ReadObjectIdentifier();
                    
                    // critical is an optional BOOLEAN, so it is read only when its tag is next.
                    if (ext.HasData && ext.PeekTag() == Asn1Tag.Boolean)
                    {
                        ext.ReadBoolean(); // critical flag
                    }
                    
                    var extValue = ext.ReadOctetString();
                    if (extOid == OidOcspNonce)
                    {
                        // Accepts a nonce either wrapped in a DER OCTET STRING inside extnValue or
                        // as the bare extnValue bytes.
                        var nonceReader = new AsnReader(extValue, AsnEncodingRules.DER);
                        var nextTag = nonceReader.PeekTag();
                        nonce = nextTag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString) 
                            ? nonceReader.ReadOctetString().ToArray() 
                            : extValue.ToArray();
                    }
                }
            }
        }

        // Compare responder ID hash against request hash
        byte[] responderNameHash = SHA1.HashData(responderCert.SubjectName.RawData);
        byte[] responderKeyHash = SHA1.HashData(responderCert.PublicKey.EncodedKeyValue.RawData);

        // The record must match both the serial and the responder's slot, so a serial issued by a
        // different slot gets status unknown.
        var targetCertRecord = manifest.IssuedCertificates
            .FirstOrDefault(c => 
                PkiHierarchyEngine.NormalizeSerialHex(c.SerialNumberHex) == reqSerialHex && 
                string.Equals(c.IssuerSlot, responderSlot.ToString(), StringComparison.OrdinalIgnoreCase));

        OcspCertStatusKind status = OcspCertStatusKind.Unknown;
        DateTimeOffset? revokedAt = null;

        // The request's issuer hashes must equal SHA-1 of this responder's name and key. The
        // comparison is always SHA-1, so a CertID hashed with another algorithm does not match.
        bool idMatch = issuerNameHashBytes.Span.SequenceEqual(responderNameHash) &&
                       issuerKeyHashBytes.Span.SequenceEqual(responderKeyHash);

        // A hash mismatch or a missing record leaves Unknown; otherwise the record's Revoked flag
        // picks Revoked or Good. revokedAt falls back to now but is only written for Revoked.
        if (idMatch && targetCertRecord != null)
        {
            status = targetCertRecord.Revoked ? OcspCertStatusKind.Revoked : OcspCertStatusKind.Good;
            revokedAt = targetCertRecord.RevokedUtc ?? DateTimeOffset.UtcNow;
        }

        // One timestamp serves as both producedAt and thisUpdate; no nextUpdate is written.
        DateTimeOffset producedAt = DateTimeOffset.UtcNow;
        var respWriter = new AsnWriter(AsnEncodingRules.DER);
        
        using (respWriter.PushSequence()) // BasicOCSPResponse
        {
            // tbsResponseData
            var tbsResponseWriter = new AsnWriter(AsnEncodingRules.DER);
            using (tbsResponseWriter.PushSequence())
            {
                // responderID explicit [2]
                using (tbsResponseWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2, true)))
                {
                    tbsResponseWriter.WriteOctetString(responderKeyHash); // byKey
                }
                
                tbsResponseWriter.WriteGeneralizedTime(producedAt, omitFractionalSeconds: true);

                // responses (SEQUENCE of SingleResponse)
                using (tbsResponseWriter.PushSequence())
                {
                    using (tbsResponseWriter.PushSequence()) // SingleResponse
                    {
                        // certID
                        using (tbsResponseWriter.PushSequence())
                        {
                            tbsResponseWriter.WriteEncodedValue(hashAlg.Span);
                            tbsResponseWriter.WriteOctetString(issuerNameHashBytes.Span);
                            tbsResponseWriter.WriteOctetString(issuerKeyHashBytes.Span);
                            tbsResponseWriter.WriteInteger(serialBytes.Span);
                        }
                        
                        // certStatus
                        if (status == OcspCertStatusKind.Good)
                        {
                            tbsResponseWriter.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false));
                        }
                        else if (status == OcspCertStatusKind.Revoked)
                        {
                            using (tbsResponseWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                            {
                                tbsResponseWriter.WriteGeneralizedTime(revokedAt.Value, omitFractionalSeconds: true); // revocationTime
                            }
                        }
                        else
                        {
                            tbsResponseWriter.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: false));
                        }

                        tbsResponseWriter.WriteGeneralizedTime(producedAt, omitFractionalSeconds: true); // thisUpdate
                    }
                }

                // responseExtensions (context tag [1])
                if (nonce != null)
                {
                    using (tbsResponseWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                    {
                        using (tbsResponseWriter.PushSequence())
                        {
                            using (tbsResponseWriter.PushSequence())
                            {
                                tbsResponseWriter.WriteObjectIdentifier(OidOcspNonce);
                                var nonceWriter = new AsnWriter(AsnEncodingRules.DER);
                                nonceWriter.WriteOctetString(nonce);
                                tbsResponseWriter.WriteOctetString(nonceWriter.Encode());
                            }
                        }
                    }
                }
            }

            var tbsResponseBytes = tbsResponseWriter.Encode();
            // SHA-256 with PKCS#1 v1.5 padding, matching the sha256WithRSAEncryption identifier
            // written right after the data.
            var sigBytes = responderKey.SignData(tbsResponseBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            respWriter.WriteEncodedValue(tbsResponseBytes);
            WriteAlgId(respWriter, OidRsaSha256);
            respWriter.WriteBitString(sigBytes);

            // certs [0] : SEQUENCE OF Certificate
            using (respWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                using (respWriter.PushSequence())
                {
                    respWriter.WriteEncodedValue(responderCert.RawData);
                }
            }
        }

        // Wrap into OCSPResponse SEQUENCE { responseStatus Successful(0), responseBytes [0] explicit BasicOCSPResponse }
        var outWriter = new AsnWriter(AsnEncodingRules.DER);
        using (outWriter.PushSequence())
        {
            // This method only produces Successful; responseBytes carries the basic response type
            // OID and the BasicOCSPResponse DER inside an OCTET STRING.
            outWriter.WriteEnumeratedValue(OcspResponseStatus.Successful);
            using (outWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                using (outWriter.PushSequence())
                {
                    outWriter.WriteObjectIdentifier(OidOcspBasic);
                    outWriter.WriteOctetString(respWriter.Encode());
                }
            }
        }

        return outWriter.Encode();
    }

    /// <summary>
    /// Parses and validates an OCSP response DER payload, verifying its signature against the given issuer.
    /// </summary>
    public static OcspCheckResult VerifyOcspResponse(byte[] ocspResponseDer, X509Certificate2 trustedIssuerCert, byte[]? expectedNonce = null)
    {
        var reader = new AsnReader(ocspResponseDer, AsnEncodingRules.DER);
        var response = reader.ReadSequence();
        var responseStatus = response.ReadEnumeratedBytes();
        
        // The ENUMERATED content is read as unsigned big-endian, e.g. content byte 01 gives
        // statusCode 1 and Reason "OCSP responseStatus=1" with nothing else filled in.
        int statusCode = (int)new BigInteger(responseStatus.Span, isUnsigned: true, isBigEndian: true);
        if (statusCode != 0)
        {
            return new OcspCheckResult { Reason = $"OCSP responseStatus={statusCode}" };
        }

        var responseBytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        var responseSeq = responseBytes.ReadSequence();
        string responseOid = responseSeq.ReadObjectIdentifier();
        if (responseOid != OidOcspBasic)
        {
            return new OcspCheckResult { Reason = $"Unexpected responseType {responseOid}" };
        }

        var basicOcspBytes = responseSeq.ReadOctetString();
        var basicOcsp = new AsnReader(basicOcspBytes, AsnEncodingRules.DER);
        var basicOcspSeq = basicOcsp.ReadSequence();
        
        // tbsResponseData is taken as raw encoded bytes because the signature covers exactly those
        // bytes.
        var tbsRawData = basicOcspSeq.ReadEncodedValue();
        
        // The signature algorithm is read only to advance the reader; verification below always
        // uses SHA-256 with PKCS#1 v1.5.
        var sigAlg = basicOcspSeq.ReadSequence();
        var signature = basicOcspSeq.ReadBitString(out int unusedBits);

        using RSA? signerPub = trustedIssuerCert.GetRSAPublicKey();
        // GetRSAPublicKey returns null for a non-RSA issuer key, which makes sigValid false.
        bool sigValid = signerPub != null && signerPub.VerifyData(tbsRawData.Span, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var tbsReader = new AsnReader(tbsRawData, AsnEncodingRules.DER);
        var tbsSeq = tbsReader.ReadSequence();
        
        var versionTag = tbsSeq.PeekTag();
        if (versionTag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            tbsSeq.ReadEncodedValue(); // version
        }

        // responderID, whether byName or byKey, is skipped without comparing it with the issuer.
        tbsSeq.ReadEncodedValue(); // responderID

        var producedAt = tbsSeq.ReadGeneralizedTime();
        var singleResponses = tbsSeq.ReadSequence();
        // Only the first SingleResponse is read, and only the serial is taken from its CertID.
        var singleResp = singleResponses.ReadSequence();

        var certId = singleResp.ReadSequence();
        certId.ReadSequence(); // Skip hashAlg sequence
        certId.ReadOctetString(); // Skip issuerNameHash
        certId.ReadOctetString(); // Skip issuerKeyHash
        var serialBytes = certId.ReadIntegerBytes();
        string serialHex = PkiHierarchyEngine.NormalizeSerialHex(Convert.ToHexString(serialBytes.Span));

        var certStatusTag = singleResp.PeekTag();
        OcspCertStatusKind status;
        // The status comes from the tag number of the certStatus choice alone: 0 is good, 1
        // revoked, anything else unknown. revocationTime is not extracted.
        if (certStatusTag.TagValue == 0) status = OcspCertStatusKind.Good;
        else if (certStatusTag.TagValue == 1) status = OcspCertStatusKind.Revoked;
        else status = OcspCertStatusKind.Unknown;
        
        singleResp.ReadEncodedValue(); // status
        singleResp.ReadGeneralizedTime(); // thisUpdate

        // nextUpdate is [0] EXPLICIT and singleExtensions [1], both optional and skipped.
        if (singleResp.HasData && singleResp.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            singleResp.ReadEncodedValue(); // nextUpdate
        }
        if (singleResp.HasData && singleResp.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
        {
            singleResp.ReadEncodedValue(); // singleExtensions
        }

        // With an expected nonce, the result stays false unless a nonce extension matches, so a
        // response without one fails. A response nonce is ignored when no nonce was expected.
        bool nonceMatched = expectedNonce == null || expectedNonce.Length == 0;
        if (tbsSeq.HasData && tbsSeq.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
        {
            var respExts = tbsSeq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true));
            var extensions = respExts.ReadSequence();
            while (extensions.HasData)
            {
                var ext = extensions.ReadSequence();
                string extOid = ext.ReadObjectIdentifier();
                if (ext.HasData && ext.PeekTag() == Asn1Tag.Boolean) ext.ReadBoolean();
                var extVal = ext.ReadOctetString();
                if (extOid == OidOcspNonce && expectedNonce != null)
                {
                    var nr = new AsnReader(extVal, AsnEncodingRules.DER);
                    // Accepts the same two nonce shapes that ProcessOcspRequest accepts.
                    nonceMatched = nr.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString) ? nr.ReadOctetString().ToArray().SequenceEqual(expectedNonce) : extVal.ToArray().SequenceEqual(expectedNonce);
                }
            }
        }

        // Reason reads e.g. "OK:Revoked" when both checks pass, otherwise e.g.
        // "Sig=True,Nonce=False".
        return new OcspCheckResult
        {
            SignatureValid = sigValid,
            NonceMatched = nonceMatched,
            Status = status,
            SerialNumberHex = serialHex,
            ProducedAtUtc = producedAt,
            Reason = sigValid && nonceMatched ? $"OK:{status}" : $"Sig={sigValid},Nonce={nonceMatched}"
        };
    }

    #region Internal Helpers

    /// <summary>
    /// Written as the ENUMERATED responseStatus; value 0 encodes as successful.
    /// </summary>
    private enum OcspResponseStatus
    {
        Successful = 0
    }

    /// <summary>
    /// Writes an AlgorithmIdentifier with explicit NULL parameters, used for the SHA-1 CertID hash
    /// and the response signature algorithm.
    /// </summary>
    private static void WriteAlgId(AsnWriter w, string oid)
    {
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier(oid);
            w.WriteNull();
        }
    }
    #endregion
}
