/*
 * Keeps an append-only audit log in audit-worm.jsonl, one JSON record per line. Each record holds
 * a sequence number, the previous record's hash and its own SHA-256, so every hash also covers the
 * record before it. Append reads the last non-blank line to get the next sequence number and
 * previous hash. VerifyIntegrity replays the whole file from the start, and ReadRecent returns the
 * tail. One lock per instance serializes these calls within that instance only, not across
 * instances or processes sharing the file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenmeLia.Core;

/// <summary>
/// WORM audit ledger with SHA-256 hash-chaining and sequential validation.
/// </summary>
public sealed class WormAuditLedger
{
    /// <summary>
    /// Used as PrevHash for record 1 and as the reported head hash before any record has been
    /// verified.
    /// </summary>
    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    private readonly string _ledgerPath;
    private readonly object _gate = new();

    public WormAuditLedger(string pkiDir)
    {
        Directory.CreateDirectory(pkiDir);
        _ledgerPath = Path.Combine(pkiDir, "audit-worm.jsonl");
    }

    /// <summary>
    /// Each call reads the whole file but checks only the last record. A malformed last line makes
    /// the deserializer throw and nothing is appended.
    /// </summary>
    public AuditRecord Append(string action, string actor, string subject, string detail)
    {
        lock (_gate)
        {
            long nextSeq = 1;
            string prevHash = GenesisHash;

            if (File.Exists(_ledgerPath))
            {
                string[] lines = File.ReadAllLines(_ledgerPath, Encoding.UTF8);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    if (!string.IsNullOrWhiteSpace(lines[i]))
                    {
                        var tail = JsonSerializer.Deserialize<AuditRecord>(lines[i]);
                        if (tail == null)
                        {
                            throw new InvalidDataException("Corrupt audit record at tail.");
                        }

                        // If the last record has Seq 7, the new one gets Seq 8 and takes record
                        // 7's Hash as its PrevHash.
                        nextSeq = tail.Seq + 1;
                        prevHash = tail.Hash;
                        break;
                    }
                }
            }

            var rec = new AuditRecord
            {
                Seq = nextSeq,
                TimestampUtc = DateTimeOffset.UtcNow,
                Action = action,
                Actor = actor,
                Subject = subject,
                Detail = detail,
                PrevHash = prevHash
            };

            // The hash is computed after every other field is set; Hash itself is not part of its
            // own input.
            rec.Hash = ComputeRecordHash(rec);

            string asJson = JsonSerializer.Serialize(rec) + "\n";
            File.AppendAllText(_ledgerPath, asJson, new UTF8Encoding(false));
            return rec;
        }
    }

    public AuditVerificationResult VerifyIntegrity()
    {
        lock (_gate)
        {
            if (!File.Exists(_ledgerPath))
            {
                // A missing ledger counts as invalid, not as empty-and-valid.
                return new AuditVerificationResult { Valid = false, EntryCount = 0, Error = "WORM audit ledger does not exist." };
            }

            string[] lines = File.ReadAllLines(_ledgerPath, Encoding.UTF8);
            string expectedPrevHash = GenesisHash;
            long expectedSeq = 1;
            string headHash = GenesisHash;
            int count = 0;

            // Blank lines are skipped and do not count toward sequence or EntryCount.
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                AuditRecord? rec;
                try
                {
                    rec = JsonSerializer.Deserialize<AuditRecord>(line);
                }
                catch (Exception ex)
                {
                    // A record whose own Seq cannot be read is reported by the position expected
                    // at that point.
                    return new AuditVerificationResult { Valid = false, EntryCount = count, HeadHash = headHash, Error = $"Malformed JSON at record {expectedSeq}: {ex.Message}" };
                }

                if (rec == null)
                {
                    return new AuditVerificationResult { Valid = false, EntryCount = count, HeadHash = headHash, Error = $"Null audit record at seq {expectedSeq}." };
                }

                // Check sequence
                if (rec.Seq != expectedSeq)
                {
                    // Verification stops at the first failure. EntryCount and HeadHash then
                    // describe only the records verified before it.
                    return new AuditVerificationResult { Valid = false, EntryCount = count, HeadHash = headHash, Error = $"Sequence gap: expected {expectedSeq}, found {rec.Seq}." };
                }

                // Check prevHash chain
                if (!string.Equals(rec.PrevHash, expectedPrevHash, StringComparison.Ordinal))
                {
                    return new AuditVerificationResult { Valid = false, EntryCount = count, HeadHash = headHash, Error = $"Broken prevHash link at seq {rec.Seq}." };
                }

                // Check record hash
                string recomputed = ComputeRecordHash(rec);
                if (!string.Equals(rec.Hash, recomputed, StringComparison.Ordinal))
                {
                    return new AuditVerificationResult { Valid = false, EntryCount = count, HeadHash = headHash, Error = $"Hash mismatch (tampering detected) at seq {rec.Seq}." };
                }

                expectedPrevHash = rec.Hash;
                headHash = rec.Hash;
                expectedSeq++;
                count++;
            }

            if (count == 0)
            {
                // A file holding only blank lines is treated the same as a ledger with no entries.
                return new AuditVerificationResult { Valid = false, EntryCount = 0, Error = "WORM audit ledger is empty." };
            }

            return new AuditVerificationResult { Valid = true, EntryCount = count, HeadHash = headHash };
        }
    }

    /// <summary>
    /// Records are not checked against the chain here, and a malformed line throws. With 120
    /// records and maxCount 50, the result is records 71 through 120. A maxCount of 0 gives an
    /// empty list, and a negative value throws from GetRange.
    /// </summary>
    public List<AuditRecord> ReadRecent(int maxCount = 50)
    {
        lock (_gate)
        {
            if (!File.Exists(_ledgerPath))
            {
                return new List<AuditRecord>();
            }

            string[] lines = File.ReadAllLines(_ledgerPath, Encoding.UTF8);
            var records = new List<AuditRecord>();
            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var rec = JsonSerializer.Deserialize<AuditRecord>(line);
                    if (rec != null)
                    {
                        records.Add(rec);
                    }
                }
            }

            // Return the last maxCount records
            if (records.Count > maxCount)
            {
                return records.GetRange(records.Count - maxCount, maxCount);
            }

            return records;
        }
    }

    /// <summary>
    /// Record 3 hashes as "3|timestamp|action|actor|subject|detail|prevHash", with the timestamp in
    /// round-trip "O" UTC form. The lowercase hex result must stay lowercase because
    /// VerifyIntegrity compares it ordinally.
    /// </summary>
    private static string ComputeRecordHash(AuditRecord rec)
    {
        const char sep = '|';
        var hashInput = string.Join(sep, 
            rec.Seq.ToString(CultureInfo.InvariantCulture),
            rec.TimestampUtc.ToUniversalTime().ToString("O"),
            rec.Action,
            rec.Actor,
            rec.Subject,
            rec.Detail,
            rec.PrevHash);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(hashInput)));
    }
}
