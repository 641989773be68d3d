/// <summary>
/// Holds a list of day strings that starts as an empty array rather than null.
/// </summary>
internal sealed class ArchiveDays
{
    public string[] Days { get; set; } = Array.Empty<string>();
}
