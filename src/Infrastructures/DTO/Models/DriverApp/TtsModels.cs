/*
 * Defines the request and response shapes for batch speech synthesis and a status report for it.
 * The result carries an error code, a voice key and a list of items. Each item has a text, a hash,
 * a ready flag, optional audio bytes and its own error code. TtsStatusResult reports
 * configuration, cache directory state, file count and sidecar health, plus a nested
 * TtsProbeResult that starts as an empty instance rather than null.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

/// <summary>
/// Request batch synthesize.
/// </summary>
public class TtsBatchModel
{
    /// <summary>
    /// Danh sách texts cần synthesize.
    /// </summary>
    public List<string> Texts { get; set; } = [];

    /// <summary>
    /// Danh sách texts app đã có local.
    /// </summary>
    public List<string> Have { get; set; } = [];
}

/// <summary>
/// Response batch synthesize.
/// </summary>
public class TtsBatchResult : BaseResult
{
    public string ErrorCode { get; set; } = string.Empty;

    public string VoiceKey { get; set; } = string.Empty;
    public List<TtsBatchItem> Items { get; set; } = [];
}

public class TtsBatchItem
{
    public string Text { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;

    public bool Ready { get; set; }
    /// <summary>
    /// Audio is nullable, so an item can have a hash but no bytes.
    /// </summary>
    public byte[]? Audio { get; set; }

    public string ErrorCode { get; set; } = string.Empty;
}

public class TtsStatusResult
{
    public bool IsConfigured { get; set; }
    public string Engine { get; set; } = string.Empty;
    public string CacheKey { get; set; } = string.Empty;
    public string VoiceKey { get; set; } = string.Empty;
    /// <summary>
    /// Both dictionaries start empty through the collection expression, not null.
    /// </summary>
    public Dictionary<string, string> AppConfig { get; set; } = [];
    public Dictionary<string, string> Effective { get; set; } = [];
    public string CacheDir { get; set; } = string.Empty;
    public bool CacheWritable { get; set; }
    public string CacheWriteError { get; set; } = string.Empty;
    public int CacheFileCount { get; set; }
    public string SidecarHealth { get; set; } = string.Empty;
    public TtsProbeResult Probe { get; set; } = new();
}

public class TtsProbeResult
{
    public bool Ready { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public int AudioBytes { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string ItemErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public long ElapsedMs { get; set; }
}
