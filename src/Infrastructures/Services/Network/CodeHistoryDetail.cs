namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Detail text of an access-code history row: one change a line, as the other history writers store it.
/// </summary>
public static class CodeHistoryDetail
{
    public static string? Build(IEnumerable<string>? lines)
    {
        var kept = lines?.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        return kept is { Count: > 0 } ? string.Join('\n', kept) : null;
    }
}
