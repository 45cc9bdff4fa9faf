/*
 * Help topics and their sections are immutable records. SearchCorpus joins every text field of a
 * topic and of all its sections into one space-separated string for searching.
 */
namespace TelraTor.Handkasse.Backoffice.Help;

public sealed record HelpSection(string Heading, string Text, IReadOnlyList<string> Bullets, string? Note = null);

public sealed record HelpTopic(string Id, string Category, string Title, string Summary,
    string Keywords, string TargetModule, IReadOnlyList<HelpSection> Sections)
{
    public string SearchCorpus => string.Join(" ", Category, Title, Summary, Keywords,
        string.Join(" ", Sections.Select(section =>
            $"{section.Heading} {section.Text} {section.Note} {string.Join(" ", section.Bullets)}")));
}
