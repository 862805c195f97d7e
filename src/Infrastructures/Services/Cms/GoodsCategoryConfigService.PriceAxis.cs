namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public partial class GoodsCategoryConfigService
{
    /// <summary>
    /// Axis changes from the stored attributes (before) to those sent (after): an attribute whose
    /// flag flips, a new attribute sent as axis, and a removed attribute that was the axis.
    /// </summary>
    private static List<PriceAxisChange> DiffAxisChanges(List<PriceAxisState> before, List<PriceAxisState> after)
    {
        before ??= new List<PriceAxisState>();
        after ??= new List<PriceAxisState>();
        var changes = new List<PriceAxisChange>();
        var storedById = before.Where(b => b.Id > 0).ToDictionary(b => b.Id);

        foreach (var sent in after)
        {
            if (sent.Id > 0 && storedById.TryGetValue(sent.Id, out var stored))
            {
                if (stored.IsPriceAxis != sent.IsPriceAxis)
                {
                    changes.Add(new PriceAxisChange(sent.Id, sent.Name, sent.IsPriceAxis));
                }
            }
            else if (sent.IsPriceAxis)
            {
                changes.Add(new PriceAxisChange(sent.Id, sent.Name, true));
            }
        }

        var sentIds = after.Where(a => a.Id > 0).Select(a => a.Id).ToHashSet();
        changes.AddRange(before
            .Where(b => b.IsPriceAxis && !sentIds.Contains(b.Id))
            .Select(b => new PriceAxisChange(b.Id, b.Name, false)));

        return changes;
    }
}
