/*
 * Turns batches of sentences into speech audio and keeps each result as a file named by a hash of
 * the normalized sentence and the engine's cache key, so repeats are read from disk. BatchAsync
 * validates and de-duplicates sentences and serves cached files. For the rest it charges daily
 * per-user and global character budgets and shares one synthesis per hash through _inFlight.
 * SynthesizeAndStoreAsync passes each engine call through the rate limiter and the concurrency
 * gate, then writes the file. Quota, authorization and rate-limit failures pause engine calls for
 * every caller, and that pause and the budgets are shared state under _stateLock.
 */
using System.Diagnostics;
using System.Threading.RateLimiting;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Service tổng hợp giọng đọc.
/// </summary>
public class TtsCacheService : ITtsCacheService
{
    /// <summary>
    /// Pause lengths used by NoteFailure: a quota or authorization fallback, the cap on a quota
    /// pause, and the pause for a rate limit that gives no retry time.
    /// </summary>
    public static readonly TimeSpan QuotaBlockDuration = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaxQuotaBlock = TimeSpan.FromHours(24);
    public static readonly TimeSpan DefaultRateLimitBlock = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);
    private readonly ITtsEngineProvider _engines;
    private readonly TtsOptions _options;
    private readonly ILogger<TtsCacheService> _logger;
    private readonly TimeProvider _time;
    private readonly string _cacheDir;
    private readonly SemaphoreSlim _gate;
    private readonly RateLimiter _rate;
    /// <summary>
    /// The UTC+7 calendar day the character counters belong to; it starts at default, so the first
    /// RollBudgetDay call sets it.
    /// </summary>
    private DateTime _budgetDay;
    private int _globalCharsToday;
    /// <summary>
    /// Holds one lazily started synthesis per hash, shared by concurrent batches; an entry is
    /// removed when its synthesis ends, so later requests find the file on disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<TtsSynthesis>>> _inFlight = new();
    /// <summary>
    /// Guards _budgetDay, both character counters and the two block fields, which every request
    /// reads or changes.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly Dictionary<int, int> _userCharsToday = new();
    private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;
    private string _blockedCode = string.Empty;

    /// <summary>
    ///     Tạo service.
    /// </summary>
    public TtsCacheService(
        ITtsEngineProvider engines,
        IOptions<TtsOptions> options,
        IHostEnvironment environment,
        ILogger<TtsCacheService> logger,
        TimeProvider? timeProvider = null,
        RateLimiter? rateLimiter = null)
    {
        _engines = engines;
        _options = options.Value;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
        _cacheDir = ResolveCacheDir(_options, environment);
        // Allows MaxConcurrency simultaneous engine calls, and one when the option is zero or
        // negative.
        _gate = new SemaphoreSlim(Math.Max(1, _options.MaxConcurrency));
        // The default limiter admits RequestsPerMinute calls in any sliding minute, tracked as 12
        // segments of 5 s, and queues up to 10000 waiters oldest first; a supplied limiter or
        // TimeProvider replaces the default.
        _rate = rateLimiter ?? new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
        {
            PermitLimit = Math.Max(1, _options.RequestsPerMinute),
            Window = TimeSpan.FromMinutes(1),
            SegmentsPerWindow = 12,
            QueueLimit = 10000,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            AutoReplenishment = true
        });
    }

    /// <inheritdoc />
    public async Task<TtsBatchResult> BatchAsync(TtsBatchModel? model, int userId, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var texts = model?.Texts ?? [];
        if (texts.Count == 0 || texts.Count > _options.MaxTextsPerBatch)
            return Invalid($"Cần từ 1 đến {_options.MaxTextsPerBatch} câu mỗi lần, nhận {texts.Count}.");

        var normalized = texts.Select(TtsText.Normalize).ToList();
        var invalid = new HashSet<int>();
        // A row failing TtsText.Validate is marked and reported on its own item; it does not fail
        // the batch.
        for (var i = 0; i < normalized.Count; i++)
            if (TtsText.Validate(normalized[i], _options.MaxTextLength) != null)
                invalid.Add(i);

        var engine = await _engines.GetAsync(cancellationToken);
        if (!engine.IsConfigured)
            return new TtsBatchResult
                { Result = Lada.Framework.DTO.Result.Error, ErrorCode = "NotConfigured", Message = "Máy chủ chưa cấu hình giọng đọc." };

        // Hashes the client already holds, capped at MaxTextsPerBatch entries and kept only when
        // they are well-formed 64-hex hashes.
        var have = new HashSet<string>((model?.Have ?? [])
            .Take(_options.MaxTextsPerBatch)
            .Where(TtsText.IsHash), StringComparer.Ordinal);

        // Invalid rows get an empty hash so this list stays index-aligned with normalized.
        var hashes = normalized.Select((t, i) => invalid.Contains(i) ? "" : TtsText.Hash(t, engine.CacheKey)).ToList();
        // Repeated sentences collapse to one entry keyed by hash, so each distinct sentence is
        // read or synthesized once per batch.
        var unique = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < normalized.Count; i++)
            if (!invalid.Contains(i))
                unique.TryAdd(hashes[i], normalized[i]);

        var audio = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var pending = new List<(string Hash, Task<TtsSynthesis> Task)>();
        var hits = 0;

        foreach (var (hash, text) in unique)
        {
            var path = AudioPath(hash, engine.FileExtension);
            if (File.Exists(path))
            {
                hits++;
                // Cache hits cost no budget and are served even during a pause; when the client
                // listed the hash, the value is null so the item is ready but carries no bytes.
                audio[hash] = have.Contains(hash) ? null! : await File.ReadAllBytesAsync(path, cancellationToken);
                continue;
            }

            // During a pause set by NoteFailure, uncached sentences fail at once with the pause's
            // code.
            var blocked = BlockedCode();
            if (blocked != null)
            {
                errors[hash] = blocked;
                continue;
            }

            // Joining a synthesis another batch already started charges this user nothing.
            if (_inFlight.TryGetValue(hash, out var reused))
            {
                pending.Add((hash, reused.Value));
                continue;
            }

            // Billed at least TtsText.MinBilledChars, so a 12-character sentence reserves 50.
            var chars = TtsText.BilledChars(text);
            if (!TryReserve(userId, chars))
            {
                errors[hash] = "BudgetExceeded";
                continue;
            }

            // The Lazy ensures only the instance that wins GetOrAdd ever starts
            // SynthesizeAndStoreAsync; a losing one is dropped unstarted.
            var lazy = new Lazy<Task<TtsSynthesis>>(() => SynthesizeAndStoreAsync(engine, hash, text));
            var shared = _inFlight.GetOrAdd(hash, lazy);
            // Another batch added this hash after the TryGetValue check, so the reservation is
            // handed back and that batch's task is joined.
            if (!ReferenceEquals(shared, lazy))
            {
                Release(userId, chars);
                pending.Add((hash, shared.Value));
            }
            else
            {
                var reservedFor = userId;
                // A failed result returns the characters to both budgets, so only successful
                // synthesis consumes budget; reservedFor and chars are captured per loop pass.
                lazy.Value.ContinueWith(t =>
                {
                    if (!t.Result.Ok)
                        Release(reservedFor, chars);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                pending.Add((hash, lazy.Value));
            }
        }

        // Cancellation ends only this wait; synthesis runs on CancellationToken.None and still
        // stores its file. After the wait every task has completed, so Result below does not
        // block.
        if (pending.Count > 0)
            await Task.WhenAll(pending.Select(p => p.Task)).WaitAsync(cancellationToken);
        foreach (var (hash, task) in pending)
        {
            var synthesis = task.Result;
            if (synthesis.Ok)
                audio[hash] = have.Contains(hash) ? null! : synthesis.Audio!;
            else
                errors[hash] = CodeOf(synthesis.Failure!.Value);
        }

        // Items follow input order, duplicates included, each looking up its hash in the audio and
        // errors maps.
        var result = new TtsBatchResult { VoiceKey = TtsText.VoiceKey(engine.CacheKey) };
        for (var i = 0; i < normalized.Count; i++)
        {
            var hash = hashes[i];
            if (invalid.Contains(i))
            {
                result.Items.Add(new TtsBatchItem { Text = normalized[i], ErrorCode = "Invalid" });
                continue;
            }

            // A hash stored with null audio, because the client already has it, still counts as
            // ready.
            var ready = audio.ContainsKey(hash);
            result.Items.Add(new TtsBatchItem
            {
                Text = normalized[i],
                Hash = hash,
                Ready = ready,
                Audio = ready ? audio[hash] : null,
                ErrorCode = ready ? string.Empty : errors.GetValueOrDefault(hash, "Unavailable")
            });
        }

        // Codes missing from WorstCode's order, such as Rejected or Pending, leave the batch
        // result unmarked while the items still carry them.
        var failure = WorstCode(errors.Values);
        if (failure != null)
        {
            result.Result = Lada.Framework.DTO.Result.Error;
            result.ErrorCode = failure;
            result.Message = MessageOf(failure);
        }

        _logger.LogInformation(
            "TTS batch user {UserId}: {Count} câu, {Unique} khác nhau, {Hits} có sẵn, {Synth} tổng hợp, {Failed} lỗi ({Code}), {Elapsed} ms",
            userId, normalized.Count, unique.Count, hits, pending.Count, errors.Count, failure ?? "-",
            watch.ElapsedMilliseconds);
        return result;
    }

    /// <summary>
    ///     Tạo nơi cache âm thanh.
    /// </summary>
    public static string ResolveCacheDir(TtsOptions options, IHostEnvironment environment)
    {
        // A blank CacheDir falls back to App_Data/tts-cache under the content root.
        return string.IsNullOrWhiteSpace(options.CacheDir)
            ? Path.Combine(environment.ContentRootPath, "App_Data", "tts-cache")
            : options.CacheDir;
    }

    /// <summary>
    ///     Đưa về đường dẫn theo câu và giọng đọc.
    /// </summary>
    public string AudioPath(string hash, string extension = "mp3")
    {
        // Shards by the first two characters: hash 3fa9… with mp3 goes to <cacheDir>/3f/3fa9….mp3,
        // giving at most 256 folders for the lowercase hex hashes BatchAsync passes.
        return Path.Combine(_cacheDir, hash[..2], $"{hash}.{extension}");
    }

    /// <summary>
    ///     Tổng hợp một câu rồi lưu theo đường dẫn theo câu và giọng đọc.
    /// </summary>
    private async Task<TtsSynthesis> SynthesizeAndStoreAsync(ITtsEngine engine, string hash, string text)
    {
        try
        {
            // Limits time queued for a permit to MaxQueueWaitSeconds, at least 1 s; running out is
            // returned as RateLimited instead of thrown.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _options.MaxQueueWaitSeconds)));
            RateLimitLease lease;
            try
            {
                lease = await _rate.AcquireAsync(1, wait.Token);
            }
            catch (OperationCanceledException)
            {
                return TtsSynthesis.Fail(TtsFailure.RateLimited, "Hàng đợi nhịp gọi nguồn giọng quá lâu.");
            }

            using (lease)
            {
                // A lease that is not acquired means the limiter's queue is full.
                if (!lease.IsAcquired)
                    return TtsSynthesis.Fail(TtsFailure.RateLimited, "Hàng đợi nhịp gọi nguồn giọng đầy.");

                await _gate.WaitAsync();
                try
                {
                    var path = AudioPath(hash, engine.FileExtension);
                    // Checked again inside the gate, since the file may have been written, or a
                    // pause set, while this call waited.
                    if (File.Exists(path))
                        return TtsSynthesis.Success(await File.ReadAllBytesAsync(path));
                    if (BlockedCode() is { } blocked)
                        return TtsSynthesis.Fail(FailureOf(blocked), "Đang tạm ngừng gọi nguồn giọng.");

                    // CancellationToken.None keeps the shared call alive even when the batch that
                    // started it stops waiting.
                    var synthesis = await engine.SynthesizeAsync(text, CancellationToken.None);
                    // Only successful audio is written; a failure goes to NoteFailure, which may
                    // pause later calls.
                    if (synthesis.Ok)
                        await WriteAtomicAsync(path, synthesis.Audio!);
                    else
                        NoteFailure(synthesis);
                    return synthesis;
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        catch (Exception exception)
        {
            // Exceptions from the limiter, engine or file write become an Unavailable result, so
            // waiting batches and the budget continuation get a result instead of a fault.
            _logger.LogError(exception, "TTS: không tổng hợp/lưu được câu {Hash} vào {Dir}", hash, _cacheDir);
            return TtsSynthesis.Fail(TtsFailure.Unavailable, $"Không lưu được file âm thanh ({exception.GetType().Name}).");
        }
        finally
        {
            // Removing the entry on every path lets the next request for this hash read the new
            // file, or try again after a failure.
            _inFlight.TryRemove(hash, out _);
        }
    }

    /// <summary>
    /// Writes to a temp file with a unique suffix, then moves it over the target, so readers never
    /// see a partial file and concurrent writers never share a temp file.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllBytesAsync(temp, bytes);
        File.Move(temp, path, true);
    }

    private void NoteFailure(TtsSynthesis synthesis)
    {
        // Quota pauses for RetryAfter up to 24 h, else 5 min; authorization always 5 min; rate
        // limit for RetryAfter up to 5 min, else 10 s. A RetryAfter of 30 s pauses 30 s, and 20
        // min pauses 5 min. Other failures set no pause.
        var block = synthesis.Failure switch
        {
            TtsFailure.QuotaExhausted => synthesis.RetryAfter is { } wait
                ? (wait > MaxQuotaBlock ? MaxQuotaBlock : wait)
                : QuotaBlockDuration,
            TtsFailure.Unauthorized => QuotaBlockDuration,
            TtsFailure.RateLimited => synthesis.RetryAfter is { } wait ? wait < QuotaBlockDuration ? wait : QuotaBlockDuration : DefaultRateLimitBlock,
            _ => (TimeSpan?)null
        };
        if (block is not { } duration) return;

        lock (_stateLock)
        {
            // A newer failure replaces the pause even when the new pause ends sooner.
            _blockedUntil = _time.GetUtcNow() + duration;
            _blockedCode = CodeOf(synthesis.Failure!.Value);
        }

        _logger.LogError("TTS: VieNeu báo {Failure} — ngừng gọi {Seconds} s. {Message}",
            synthesis.Failure, (int)duration.TotalSeconds, synthesis.Message);
    }

    private string? BlockedCode()
    {
        lock (_stateLock)
        {
            // After the deadline the stored code is ignored rather than cleared.
            return _time.GetUtcNow() < _blockedUntil ? _blockedCode : null;
        }
    }

    private bool TryReserve(int userId, int chars)
    {
        lock (_stateLock)
        {
            RollBudgetDay();
            var user = _userCharsToday.GetValueOrDefault(userId);
            // Both limits must hold: with UserDailyCharBudget 1000 and 980 used, a sentence billed
            // 50 makes 1030 and is refused without changing either counter.
            if (user + chars > _options.UserDailyCharBudget || _globalCharsToday + chars > _options.DailyCharBudget)
                return false;

            _userCharsToday[userId] = user + chars;
            _globalCharsToday += chars;
            return true;
        }
    }

    private void Release(int userId, int chars)
    {
        lock (_stateLock)
        {
            RollBudgetDay();
            // Counts never drop below zero; if the day has rolled over since the reservation, the
            // characters come off the new day's totals.
            if (_userCharsToday.TryGetValue(userId, out var user))
                _userCharsToday[userId] = Math.Max(0, user - chars);
            _globalCharsToday = Math.Max(0, _globalCharsToday - chars);
        }
    }

    /// <summary>
    /// Callers hold _stateLock. Counters reset when the UTC+7 date changes, which is 17:00 UTC.
    /// </summary>
    private void RollBudgetDay()
    {
        var now = _time.GetUtcNow();
        var day = now.ToOffset(VietnamOffset).Date;
        if (day == _budgetDay) return;

        _budgetDay = day;
        _globalCharsToday = 0;
        _userCharsToday.Clear();
    }

    private static TtsBatchResult Invalid(string message)
    {
        return new TtsBatchResult { Result = Lada.Framework.DTO.Result.Error, ErrorCode = "Invalid", Message = message };
    }

    /// <summary>
    /// Unauthorized is reported as NotConfigured, and any failure not listed becomes Unavailable.
    /// </summary>
    private static string CodeOf(TtsFailure failure)
    {
        return failure switch
        {
            TtsFailure.Rejected => "Rejected",
            TtsFailure.Unauthorized => "NotConfigured",
            TtsFailure.QuotaExhausted => "QuotaExhausted",
            TtsFailure.RateLimited => "RateLimited",
            TtsFailure.Timeout => "Timeout",
            TtsFailure.Pending => "Pending",
            _ => "Unavailable"
        };
    }

    /// <summary>
    /// The three codes NoteFailure stores (NotConfigured, QuotaExhausted, RateLimited) map back to
    /// the failures that produced them.
    /// </summary>
    private static TtsFailure FailureOf(string code)
    {
        return code switch
        {
            "NotConfigured" => TtsFailure.Unauthorized,
            "QuotaExhausted" => TtsFailure.QuotaExhausted,
            "RateLimited" => TtsFailure.RateLimited,
            _ => TtsFailure.Unavailable
        };
    }

    /// <summary>
    /// Returns the first code in this fixed order that is present: errors Timeout and
    /// BudgetExceeded give BudgetExceeded, and a set with no listed code gives null.
    /// </summary>
    private static string? WorstCode(IEnumerable<string> codes)
    {
        string[] order =
        [
            "NotConfigured", "QuotaExhausted", "BudgetExceeded", "RateLimited", "Timeout", "Unavailable"
        ];
        var set = codes.ToHashSet();
        return order.FirstOrDefault(set.Contains);
    }

    private static string? MessageOf(string code)
    {
        return code switch
        {
            "NotConfigured" => "Máy chủ chưa cấu hình giọng đọc.",
            "QuotaExhausted" => "Gói giọng đọc đã hết lượt.",
            "BudgetExceeded" => "Đã dùng hết hạn mức giọng đọc trong ngày.",
            "RateLimited" => "Dịch vụ giọng đọc đang quá tải, thử lại sau.",
            "Timeout" => "Dịch vụ giọng đọc phản hồi chậm.",
            _ => "Không tải được giọng đọc."
        };
    }
}
