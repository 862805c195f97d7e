/*
 * Plain result holders: one carries a lookup's success flag, message and Facebook pages; the other
 * tallies counts for a refresh run.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public class FacebookPageLookupResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Starts as an empty list, so it can be enumerated without a null check unless a caller sets
    /// it to null.
    /// </summary>
    public List<FacebookPageItem> Pages { get; set; } = new();
}

public class ChatTokenRefreshReport
{
    public int Considered { get; set; }
    public int Refreshed { get; set; }
    public int Failed { get; set; }
}
