namespace Lada.Framework.Data.Domains.Cms;

/// <summary>An icon of a page's fixed icon set: its key (what payloads store), label and artwork.</summary>
public sealed record BlockIcon(string Key, string Label, string? Svg, string? FaClass);
