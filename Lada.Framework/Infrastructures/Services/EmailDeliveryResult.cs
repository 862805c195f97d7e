namespace Lada.Framework.Infrastructures.Services;

/// <summary>Outcome of one send: success, the provider that carried it, the error text and how long it took.</summary>
public class EmailDeliveryResult
{
    public bool Success { get; set; }
    public string ProviderUsed { get; set; } = string.Empty;
    public string? Message { get; set; }
    public long DurationMs { get; set; }
}
