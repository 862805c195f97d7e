namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Authorization link of a connection, or why it could not be built (with every missing
    /// credential field at once).
    /// </summary>
    public class AdsAuthUrlResult
    {
        public bool Success { get; set; }
        public string? Url { get; set; }
        public string? Message { get; set; }
        public List<string> MissingFields { get; set; } = new();
    }
}
