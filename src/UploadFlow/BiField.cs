/*
 * Holds seven descriptive strings for one named field as an immutable record.
 */
namespace UploadFlow;

public sealed record BiField(
    string Name,
    string Group,
    string Kind,
    string Need,
    string Meaning,
    string Example,
    string Label);
