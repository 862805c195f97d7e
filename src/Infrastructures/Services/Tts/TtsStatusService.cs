/*
 * Builds a text-to-speech health report in four steps. It copies the Tts config values with keys
 * masked, takes the current engine from ITtsEngineProvider, checks that the resolved cache folder
 * accepts a write, and times one synthesis of a fixed phrase. Cache and synthesis failures are
 * reported in the result, and synthesis is skipped when no engine is configured.
 */
using System.Diagnostics;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Tình trạng giọng đọc: the engine in force, the Tts.* app configs, whether the cache folder
///     takes writes, and one test synthesis.
/// </summary>
public sealed class TtsStatusService(
    ITtsEngineProvider engines,
    IAppConfigService appConfig,
    IOptions<TtsOptions> options,
    IHostEnvironment environment) : ITtsStatusService
{
    private const string ProbeText = "Xin chào";

    public async Task<TtsStatusResult> GetAsync(int userId, CancellationToken cancellationToken)
    {
        var result = new TtsStatusResult();
        foreach (var key in TtsConfigKeys.All)
        {
            // A missing value is stored as an empty string. A key ending in ApiKey becomes "***"
            // when set and empty when not.
            var value = await appConfig.GetConfigValueAsync(key) ?? string.Empty;
            // Keys and secrets are shown only as set / not set.
            result.AppConfig[key] = key.EndsWith("ApiKey") ? (value.Length > 0 ? "***" : "") : value;
        }

        var engine = await engines.GetAsync(cancellationToken);
        result.IsConfigured = engine?.IsConfigured == true;
        result.Engine = engine?.GetType().Name ?? string.Empty;
        result.CacheKey = engine?.CacheKey ?? string.Empty;
        // Reads the voice from the dictionary the loop above just filled, so it must stay after
        // that loop.
        result.VoiceKey = result.AppConfig.TryGetValue(TtsConfigKeys.SelfHostVoice, out var voice) ? voice : string.Empty;
        result.Effective["Engine"] = result.Engine;
        result.Effective["FileExtension"] = engine?.FileExtension ?? string.Empty;

        result.CacheDir = TtsCacheService.ResolveCacheDir(options.Value, environment);
        try
        {
            Directory.CreateDirectory(result.CacheDir);
            // A random name keeps the probe from clashing with other files, and the probe is
            // deleted at once. Any exception leaves CacheWritable unset, skips the file count and
            // records only its message.
            var probeFile = Path.Combine(result.CacheDir, $".probe-{Guid.NewGuid():N}");
            await File.WriteAllTextAsync(probeFile, "ok", cancellationToken);
            File.Delete(probeFile);
            result.CacheWritable = true;
            result.CacheFileCount = Directory.EnumerateFiles(result.CacheDir, "*", SearchOption.AllDirectories).Count();
        }
        catch (Exception exception)
        {
            result.CacheWriteError = exception.Message;
        }

        result.Probe.Text = ProbeText;
        if (engine == null || !engine.IsConfigured)
        {
            result.Probe.Result = "NotConfigured";
            return result;
        }
        var watch = Stopwatch.StartNew();
        var synthesis = await engine.SynthesizeAsync(ProbeText, cancellationToken);
        result.Probe.ElapsedMs = watch.ElapsedMilliseconds;
        result.Probe.Ready = synthesis.Ok;
        result.Probe.Result = synthesis.Ok ? "Success" : "Error";
        result.Probe.AudioBytes = synthesis.Audio?.Length ?? 0;
        result.Probe.ErrorCode = synthesis.Failure?.ToString() ?? string.Empty;
        result.Probe.Message = synthesis.Message;
        result.SidecarHealth = synthesis.Ok ? "ok" : synthesis.Message;
        return result;
    }
}
