namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// One input of a platform's connection form; Key names the AdsConnection property it fills.
    /// </summary>
    public class AdsCredentialField
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;

        /// <summary>Input kind: text, password, url or select.</summary>
        public string Type { get; set; } = "text";
        public bool Required { get; set; }

        /// <summary>Stored value is shown masked after saving.</summary>
        public bool IsSecret { get; set; }
        public string? Placeholder { get; set; }
        public string? HelpText { get; set; }
        public string? DefaultValue { get; set; }

        /// <summary>Choices of a select input.</summary>
        public List<AdsCredentialFieldOption> Options { get; set; } = new();
    }

    public class AdsCredentialFieldOption
    {
        public string Value { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }
}
