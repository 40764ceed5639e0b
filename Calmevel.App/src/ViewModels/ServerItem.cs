/*
 * Immutable display row for a server, with ping results already rendered as text, kind and tooltip
 * strings.
 */
namespace Calmevel.App.ViewModels;

public sealed record ServerItem(
    string Id,
    string Name,
    string CountryCode,
    string Subtitle,
    string Address,
    string? Warning,
    bool Selected,
    bool Readable,
    string? Link,
    string PingText,
    string PingKind,
    string PingTip,
    bool Testing)
{
    public bool HasWarning => Warning != null;

    /// <summary>
    /// A test can start only for a readable entry with no test already running.
    /// </summary>
    public bool CanTest => Readable && !Testing;

    /// <summary>
    /// Shows the name alone when Address is empty, otherwise "name, address".
    /// </summary>
    public override string ToString() => Address.Length == 0 ? Name : $"{Name}, {Address}";
}
