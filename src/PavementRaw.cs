/// <summary>
/// Pavement entry linked to a parent request id, with list position, meter dimensions and flag.
/// </summary>
internal sealed record PavementRaw(
    uint UniqueRequestId,
    uint ParentUniqueRequestId,
    uint ItemIndex,
    uint ListSize,
    int OrdinalForParent,
    string SemanticCandidate,
    float LengthM,
    float WidthM,
    bool Enabled);
