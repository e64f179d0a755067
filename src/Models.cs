namespace FenmeLia.Core;

/// <summary>Logical CA kind within a PKI material directory set.</summary>
public enum CaSlotKind
{
    /// <summary>
    /// Root is the only kind with no matching leaf profile.
    /// </summary>
    Root,
    CodeSigning,
    InternalTls,
    AgentIdentity
}

/// <summary>Leaf profile classification for issuance routing and policy enforcement.</summary>
public enum LeafProfileKind
{
    CodeSigning,
    InternalTls,
    AgentIdentity
}

/// <summary>Certificate status for OCSP responder semantics.</summary>
public enum OcspCertStatusKind
{
    Good,
    Revoked,
    Unknown
}
