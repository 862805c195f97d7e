namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// One field whose LADA value differs from the platform's; a list of these is stored as
    /// OutOfSyncDetailJson and read back by the issue classifier (entries carry a <c>Field</c>).
    /// </summary>
    public class AdsOutOfSyncField
    {
        public string Field { get; set; } = string.Empty;
        public string? LocalValue { get; set; }
        public string? RemoteValue { get; set; }
    }
}
