namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// Outcome of testing a stored connection against its platform.
    /// </summary>
    public class AdsProbeResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? PlatformErrorCode { get; set; }
        public long DurationMs { get; set; }

        /// <summary>Null when the platform was not reached.</summary>
        public int? AccessibleAccountCount { get; set; }

        /// <summary>Credential fields to fill or check, named as in <see cref="AdsCredentialField.Key"/>.</summary>
        public List<string> MissingFields { get; set; } = new();
    }
}
