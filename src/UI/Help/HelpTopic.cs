/*
 * Records that describe help topics and their sections, used by the manual's topic list and by the
 * article view.
 */
using Godot;

namespace CyberHacker.UI.Help;

public sealed record HelpSection(
    string Heading,
    string[] Paragraphs,
    string[]? Bullets = null,
    string? Callout = null,
    string[]? Flow = null,
    string? Illustration = null)
{
    public Data.GameProgram? Program { get; init; }
}

public sealed record HelpTopic(
    string Id,
    string Category,
    string Title,
    string Subtitle,
    HelpSection[] Sections)
{
    public bool Available => Sections.Length > 0;
    /// <summary>
    /// The hostile_database topic reuses the hostile_systems icon; every other id maps to a file of
    /// its own name.
    /// </summary>
    public string IconPath =>
        "res://Assets/Images/Help/Icons/" + (Id == "hostile_database" ? "hostile_systems" : Id) + ".png";
}
