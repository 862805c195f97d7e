namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Whether a portal document reaches the franchisee: the portal shows only PDF in the page, so any
/// other document can only be had by downloading it.
/// </summary>
public static class FranchisePortalFileViewRules
{
    /// <summary>PDF is shown in the page.</summary>
    public static bool IsViewableInline(string? contentType)
        => string.Equals(contentType?.Split(';')[0].Trim(), "application/pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>A document is reachable when it can be shown in the page or may be downloaded.</summary>
    public static bool IsDocumentReachable(string? contentType, bool allowDownload)
        => allowDownload || IsViewableInline(contentType);
}
