/*
 * Gathers, once in the constructor, what the location operations work with: repositories for
 * locations, endpoints and place predictions, a Google Maps service, a logger, an injected HTTP
 * client and the Maps API key, all kept read-only afterwards.
 */
using System.Net.Http;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public partial class LocationService : ILocationService
    {
        private readonly IRepository<Location> _locationRepository;
        private readonly IRepository<EndPoints> _endPointsRepository;
        private readonly IGoogleMapService _googleMapService;
        private readonly IRepository<Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete.PlacePrediction> _placePredictionRepository;
        private readonly ILogger<LocationService> _logger;
        private readonly string _apiKey;
        /// <summary>
        /// Google Directions web service endpoint returning JSON; requests to it need the key held
        /// in _apiKey.
        /// </summary>
        private const string BaseUrl = "https://maps.googleapis.com/maps/api/directions/json";
        private const string GeocodingBaseUrl = "https://maps.googleapis.com/maps/api/geocode/json";
        private readonly HttpClient _httpClient;
        public LocationService(IOptions<AppSetting> options, HttpClient httpClient, IRepository<Location> locationRepository, ILogger<LocationService> logger, IGoogleMapService googleMapService, IRepository<Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete.PlacePrediction> placePredictionRepository, IRepository<EndPoints> endPointsRepository)
        {
            _locationRepository = locationRepository;
            _logger = logger;
            _googleMapService = googleMapService;
            // The key is read once here, so options.Value and its GoogleMapsApi section must not
            // be null, or construction throws a NullReferenceException.
            _apiKey = options.Value.GoogleMapsApi.ApiKey;
            // The client is injected rather than created here, so the caller or container owns its
            // lifetime.
            _httpClient = httpClient;
            _endPointsRepository = endPointsRepository;
            _placePredictionRepository = placePredictionRepository;
        }
    }
}
