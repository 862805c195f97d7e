namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Key-value settings of the AppConfig table, cached in memory. Writes made elsewhere reach the
/// cache through <see cref="InvalidateConfig"/>, <see cref="InvalidateAll"/> or
/// <see cref="LoadConfigsToCacheAsync"/>.
/// </summary>
public interface IAppConfigService
{
    /// <summary>The stored value, or null when the key has no row.</summary>
    Task<string?> GetConfigValueAsync(string key);

    /// <summary>The stored value, or <paramref name="defaultValue"/> when the key has no row or a blank value.</summary>
    Task<string> GetConfigValueAsync(string key, string defaultValue);

    /// <summary>Creates or updates the row of the key and caches the new value. False when the write fails.</summary>
    Task<bool> SetConfigValueAsync(string key, string value);

    /// <summary>Reads every row and caches it, dropping what was cached before.</summary>
    Task LoadConfigsToCacheAsync();

    /// <summary>Drops the cached value of one key; the next read goes to the database.</summary>
    void InvalidateConfig(string key);

    /// <summary>Drops every cached value of this service.</summary>
    void InvalidateAll();
}
