/*
 * Holds the configured Google Maps API key in a nested settings object.
 */
namespace Soldevel.BackEnd.Infrastructures.AppSettings
{
    public class AppSetting
    {
        public GoogleMapsApi GoogleMapsApi { get; set; }
    }

    public class GoogleMapsApi
    {
        public string ApiKey { get; set; }
    }
}
