namespace Calmevel.Core.Config;

/// <summary>Domain match type in routing rules.</summary>
public enum DomainMode
{
    /// <summary>
    /// Values are set explicitly, so reordering members leaves each number unchanged.
    /// </summary>
    Suffix = 0,

    Exact = 1,

    Keyword = 2,

    Regex = 3
}
