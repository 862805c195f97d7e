using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp;

/// <summary>
/// Turns an order's photo rows into the app's media items, each with the tracking step it proves.
/// </summary>
public static class DriverOrderMediaMapper
{
    /// <summary>
    /// urls[i] is the address of medias[i] (the caller resolves them in the same order). A photo
    /// whose track is missing keeps an empty track name and no action type. Items keep the order
    /// of <paramref name="medias"/>.
    /// </summary>
    public static Dictionary<int, List<OrderMediaItem>> GroupByOrder(
        List<Media> medias, List<OrderTrack> tracks, List<string> urls)
    {
        var trackById = tracks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        var result = new Dictionary<int, List<OrderMediaItem>>();
        for (var i = 0; i < medias.Count; i++)
        {
            var media = medias[i];
            trackById.TryGetValue(media.OrderTrackId, out var track);
            var item = new OrderMediaItem
            {
                Id = media.Id,
                DisplayOrder = media.DisplayOrder,
                OrderTrackId = media.OrderTrackId,
                TrackActionType = track?.TrackActionType ?? default,
                Url = i < urls.Count ? urls[i] ?? string.Empty : string.Empty,
                Caption = media.Caption ?? string.Empty,
                TrackName = track?.Name ?? string.Empty,
                CreatedByUserName = media.CreatedByUserName ?? string.Empty,
                TrackTime = track?.CreatedTime,
                CreatedTime = media.CreatedTime
            };
            if (!result.TryGetValue(media.OrderId, out var list))
            {
                list = new List<OrderMediaItem>();
                result[media.OrderId] = list;
            }
            list.Add(item);
        }
        return result;
    }
}
