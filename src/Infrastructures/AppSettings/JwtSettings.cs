namespace Soldevel.BackEnd.Infrastructures.AppSettings
{
    /// <summary>
    /// Bound from configuration; string properties stay null when their keys are missing. The access
    /// token's expiry is counted in minutes, the refresh token's in days.
    /// </summary>
    public class JwtSettings
    {
        public string Secret { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public double ExpiryMinutes { get; set; }
        public double RefreshTokenDays { get; set; }
    }
}
