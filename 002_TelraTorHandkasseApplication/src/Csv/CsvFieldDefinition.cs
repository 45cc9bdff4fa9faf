namespace TelraTor.Handkasse.Application.Csv;

/// <summary>
/// One target field of an import; Aliases are the header names that map to it.
/// </summary>
public sealed record CsvFieldDefinition(
    string Key,
    string DisplayName,
    bool Required,
    IReadOnlyList<string> Aliases);
