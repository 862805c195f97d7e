namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// Reads fee parameters (FeeConfig) as of a moment, falling back to the built-in defaults.
/// </summary>
public interface IFeeConfigProvider
{
    /// <summary>
    /// The value of <paramref name="code"/> effective at <paramref name="at"/> (now when null).
    /// Throws KeyNotFoundException for a code that is neither configured nor has a default.
    /// </summary>
    Task<decimal> GetValueAsync(string code, DateTime? at = null);

    /// <inheritdoc cref="GetValueAsync"/>
    decimal GetValue(string code, DateTime? at = null);
}
