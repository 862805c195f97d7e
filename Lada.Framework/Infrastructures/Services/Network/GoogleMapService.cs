/*
 * Calls the map web service for two jobs. Place autocomplete returns suggestions and stores any
 * place id not seen before, and a batch job fills in route distances for endpoint pairs still at
 * zero. Both build request URLs on a base address read once in the constructor and pass the
 * caller's API key on each request. Failures come back as result objects with Result and Message
 * set rather than as exceptions. The distance job logs and skips pairs it cannot resolve, so they
 * are picked up again on a later run.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.GoogleMap;
using Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// The map service client. Its base address is the setting AppSetting:GoogleMapsApi:BaseUrl
/// (the public service when unset); the key comes from the caller.
/// </summary>
public class GoogleMapService : IGoogleMapService
{
    private const string DefaultBaseUrl = "https://maps.googleapis.com/maps/api/";
    /// <summary>Distances looked up per run; the job runs every minute.</summary>
    private const int DistanceBatchSize = 50;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IRepository<EndPoints> _endPointsRepository;
    private readonly IRepository<Location> _locationRepository;
    private readonly IRepository<PlacePrediction> _placePredictionRepository;
    private readonly ILogger<GoogleMapService> _logger;
    private readonly string _baseUrl;

    public GoogleMapService(IHttpClientFactory httpClientFactory, IConfiguration configuration,
        IRepository<EndPoints> endPointsRepository, IRepository<Location> locationRepository,
        IRepository<PlacePrediction> placePredictionRepository, ILogger<GoogleMapService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _endPointsRepository = endPointsRepository;
        _locationRepository = locationRepository;
        _placePredictionRepository = placePredictionRepository;
        _logger = logger;
        var baseUrl = configuration["AppSetting:GoogleMapsApi:BaseUrl"];
        // The trailing slash is normalised so relative paths append cleanly: both ".../api" and
        // ".../api/" become ".../api/".
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/') + "/";
    }

    public async Task<PlaceAutocompleteResult> PlaceAutocomplete(string keyword, string apiKey, string sessionToken)
    {
        var result = new PlaceAutocompleteResult();
        // A blank keyword returns the empty result without any HTTP call.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return result;
        }
        // Suggestions are restricted to Vietnam and requested in Vietnamese. Every value is
        // escaped, and a null key is sent as an empty value.
        var url = $"{_baseUrl}place/autocomplete/json?input={Uri.EscapeDataString(keyword.Trim())}"
                  + $"&components=country:vn&language=vi&key={Uri.EscapeDataString(apiKey ?? "")}";
        // The session token is optional and is left out when empty.
        if (!string.IsNullOrEmpty(sessionToken))
        {
            url += $"&sessiontoken={Uri.EscapeDataString(sessionToken)}";
        }
        try
        {
            var client = _httpClientFactory.CreateClient();
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                result.Result = Result.Error;
                result.Message = "Không lấy được gợi ý địa chỉ: " + response.ReasonPhrase;
                return result;
            }
            var data = JObject.Parse(await response.Content.ReadAsStringAsync());
            var status = data["status"]?.ToString();
            // ZERO_RESULTS is not an error: the result is returned with no predictions, and
            // nothing is saved.
            if (status == "ZERO_RESULTS")
            {
                return result;
            }
            if (status != "OK")
            {
                result.Result = Result.Error;
                result.Message = "Không lấy được gợi ý địa chỉ: " + status;
                return result;
            }
            // A missing predictions array is treated as empty, and predictions without a place id
            // are skipped.
            foreach (var prediction in data["predictions"] ?? new JArray())
            {
                var placeId = prediction["place_id"]?.ToString();
                if (string.IsNullOrEmpty(placeId))
                {
                    continue;
                }
                result.Predictions.Add(new PlacePredictionItem
                {
                    PlaceId = placeId,
                    Description = prediction["description"]?.ToString() ?? "",
                    MainText = prediction["structured_formatting"]?["main_text"]?.ToString(),
                    SecondaryText = prediction["structured_formatting"]?["secondary_text"]?.ToString()
                });
            }
            // Saving runs inside the try, so a storage failure turns the whole call into an
            // Exception result even though Predictions is already filled.
            await SavePredictions(result.Predictions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Place autocomplete failed for {Keyword}", keyword);
            result.Result = Result.Exception;
            result.Message = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Keeps each new PlaceId with unmapped location ids; the detail lookup fills them.
    /// </summary>
    private async Task SavePredictions(List<PlacePredictionItem> predictions)
    {
        if (predictions.Count == 0)
        {
            return;
        }
        // Place ids already stored are looked up in one query, and only the rest are inserted.
        var placeIds = predictions.Select(p => p.PlaceId).Distinct().ToList();
        var known = await _placePredictionRepository.QueryAll()
            .Where(p => placeIds.Contains(p.PlaceId))
            .Select(p => p.PlaceId)
            .ToListAsync();
        var now = DateTimeOffset.Now;
        // Duplicates within one response are grouped so each new place id is inserted once, using
        // the first prediction's texts. Created and updated times share one timestamp.
        var fresh = predictions
            .Where(p => !known.Contains(p.PlaceId))
            .GroupBy(p => p.PlaceId)
            .Select(g => new PlacePrediction
            {
                PlaceId = g.Key,
                Description = g.First().Description,
                MainText = g.First().MainText,
                SecondaryText = g.First().SecondaryText,
                CreatedTime = now,
                UpdatedTime = now
            })
            .ToList();
        if (fresh.Count > 0)
        {
            await _placePredictionRepository.InsertAsync(fresh);
        }
    }

    /// <summary>
    /// Handles at most DistanceBatchSize endpoint rows whose distance is still zero, lowest id
    /// first, and saves each one as soon as its distance is known. Rows that fail keep zero and
    /// come back in a later batch.
    /// </summary>
    public async Task UpdateEndPointsDistance(string apiKey)
    {
        var endPoints = await _endPointsRepository.Query()
            .Where(e => e.Distance == 0)
            .OrderBy(e => e.Id)
            .Take(DistanceBatchSize)
            .ToListAsync();
        if (endPoints.Count == 0)
        {
            return;
        }
        // Start and end locations for the whole batch are loaded in one query and keyed by id.
        var locationIds = endPoints.SelectMany(e => new[] { e.StartId, e.EndId }).Distinct().ToList();
        var locations = await _locationRepository.QueryAll()
            .Where(l => locationIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id);
        // One client serves every request of the batch, and the requests go one after another.
        var client = _httpClientFactory.CreateClient();
        foreach (var endPoint in endPoints)
        {
            // A pair whose start or end location is missing is skipped without a log and stays at
            // zero.
            if (!locations.TryGetValue(endPoint.StartId, out var start) || !locations.TryGetValue(endPoint.EndId, out var end))
            {
                continue;
            }
            var distance = await GetDistance(client, Point(start), Point(end), apiKey);
            // A zero or negative distance counts as a failure, because zero marks rows still to
            // fill.
            if (distance.Result != Result.Success || distance.Distance <= 0)
            {
                _logger.LogWarning("No distance for EndPoints {Id}: {Message}", endPoint.Id, distance.Message);
                continue;
            }
            endPoint.Distance = distance.Distance;
            endPoint.DistanceText = distance.DistaceText;
            endPoint.UpdatedTime = DateTimeOffset.Now;
            await _endPointsRepository.UpdateAsync(endPoint);
        }
    }

    /// <summary>
    /// A location with coordinates is given by them, otherwise by its name with its prefix.
    /// </summary>
    private static string Point(Location location)
    {
        // A location is sent as coordinates unless both are exactly zero. Invariant formatting
        // keeps the decimal point, so 10.5 and 106.7 give "10.5,106.7".
        if (location.Lat != 0 || location.Long != 0)
        {
            return FormattableString.Invariant($"{location.Lat},{location.Long}");
        }
        // Without coordinates, the combined name is used; otherwise prefix and name are joined by
        // a space and trimmed, so an empty prefix leaves just the name.
        var name = !string.IsNullOrEmpty(location.CombinedName)
            ? location.CombinedName
            : $"{location.Prefix} {location.Name}".Trim();
        return name;
    }

    private async Task<DistanceResult> GetDistance(HttpClient client, string origin, string destination, string apiKey)
    {
        var result = new DistanceResult();
        // Asks the directions endpoint for a route between the two points; the first leg of the
        // first route supplies the distance.
        var url = $"{_baseUrl}directions/json?origin={Uri.EscapeDataString(origin)}"
                  + $"&destination={Uri.EscapeDataString(destination)}&key={Uri.EscapeDataString(apiKey ?? "")}";
        try
        {
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                result.Result = Result.Error;
                result.Message = response.ReasonPhrase;
                return result;
            }
            var directions = JsonConvert.DeserializeObject<GoogleMapsApiResponse>(await response.Content.ReadAsStringAsync());
            // A null body, a status other than OK, or an empty route or leg list gives an Error
            // result carrying the status. That status is null when the body was null.
            if (directions == null || directions.Status != "OK" || directions.Routes.Length == 0 || directions.Routes[0].Legs.Length == 0)
            {
                result.Result = Result.Error;
                result.Message = directions?.Status;
                return result;
            }
            var leg = directions.Routes[0].Legs[0];
            // The leg's numeric distance is stored as returned, and its text form is kept in
            // DistaceText for display.
            result.Distance = leg.Distance.Value;
            result.DistaceText = leg.Distance.Text;
        }
        catch (Exception ex)
        {
            result.Result = Result.Exception;
            result.Message = ex.Message;
        }
        return result;
    }
}
