/*
 * Holds the delimiters and fixed code values used when writing X12 837 segments. Each has a
 * default that a caller can replace through an object initializer or a with-expression, since the
 * record cannot change after construction.
 */
namespace BatchBilling.Mapper.Model;
public sealed record X12Constants
{
    /// <summary>
    /// Element separator and segment terminator are single chars, while the component and
    /// repetition separators are strings.
    /// </summary>
    public char ElementSeparator { get; init; } = '*';
    public char SegmentTerminator { get; init; } = '~';
    public string ComponentSeparator { get; init; } = ":";
    public string RepetitionSeparator { get; init; } = "[";
    /// <summary>
    /// The interchange version and the implementation reference are separate values, so overriding
    /// one leaves the other at its default.
    /// </summary>
    public string InterchangeControlVersion { get; init; } = "00501";
    public string ImplementationReference { get; init; } = "005010X222A1";
    public string FunctionalIdentifier { get; init; } = "HC";
    public string ResponsibleAgency { get; init; } = "X";
    public string TransactionSetCode { get; init; } = "837";
    public string BhtStructure { get; init; } = "0019";
    public string BhtPurpose { get; init; } = "00";
    public string BhtTransactionType { get; init; } = "CH";
    public string ClaimFacilityCodeQualifier { get; init; } = "B";
    public string ClaimFrequencyCode { get; init; } = "1";
    public string ProviderSignatureOnFile { get; init; } = "Y";
    public string AssignmentCode { get; init; } = "A";
    public string BenefitsAssignment { get; init; } = "Y";
    public string ReleaseOfInformation { get; init; } = "Y";
    public string PatientSignatureSource { get; init; } = "P";
}
