/*
 * Stores one record per call to an advertising platform and lets the back office page through
 * them. WriteAsync copies an entry into a new AdsSyncLog and passes endpoint, request and response
 * text through Scrub, so token and secret values are masked before storage. SearchAsync builds a
 * query from an optional dynamic filter and applies a newest-first default sort. It pages the
 * query through ToSmartTableResultAsync, then resolves connection names for that page with one
 * extra query and fills the display strings.
 */
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsSyncLogService : IAdsSyncLogService
    {
        /// <summary>
        /// Replaces only the matched value; the key name is kept, so the log still shows which
        /// field was present.
        /// </summary>
        private const string Mask = "***";

        /// <summary>Tokens and secrets as JSON values ("access_token": "...").</summary>
        private static readonly Regex SecretJsonValue = new(
            "(\"(?:access_token|refresh_token|client_secret|app_secret|appsecret_proof|developer_token|password|secret|token|authorization)\"\\s*:\\s*)\"[^\"]*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Tokens and secrets as query parameters (?access_token=...).</summary>
        private static readonly Regex SecretQueryValue = new(
            "([?&](?:access_token|refresh_token|client_secret|appsecret_proof|developer_token)=)[^&\\s\"]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly IRepository<AdsSyncLog> _repository;
        private readonly IRepository<AdsConnection> _connectionRepository;

        public AdsSyncLogService(IRepository<AdsSyncLog> repository, IRepository<AdsConnection> connectionRepository)
        {
            _repository = repository;
            _connectionRepository = connectionRepository;
        }

        /// <summary>
        /// The Id is generated here and CreatedTime is the server's current local time. Null text
        /// fields stay null and are not passed to Scrub.
        /// </summary>
        public async Task WriteAsync(AdsSyncLogEntry entry)
        {
            var log = new AdsSyncLog
            {
                Id = Guid.NewGuid(),
                AdsConnectionId = entry.AdsConnectionId,
                AdsAccountId = entry.AdsAccountId,
                Platform = entry.Platform,
                Direction = entry.Direction,
                Action = entry.Action,
                EntityLevel = entry.EntityLevel,
                EntityId = entry.EntityId,
                Endpoint = entry.Endpoint == null ? null : Scrub(entry.Endpoint),
                RequestJson = entry.RequestJson == null ? null : Scrub(entry.RequestJson),
                ResponseJson = entry.ResponseJson == null ? null : Scrub(entry.ResponseJson),
                HttpStatusCode = entry.HttpStatusCode,
                IsSuccess = entry.IsSuccess,
                ErrorMessage = entry.ErrorMessage,
                PlatformErrorCode = entry.PlatformErrorCode,
                DurationMs = entry.DurationMs,
                RecordCount = entry.RecordCount,
                CreatedTime = DateTimeOffset.Now,
                CreatedBy = entry.CreatedBy,
                CreatedByUserName = entry.CreatedByUserName
            };
            await _repository.InsertAsync(log);
        }

        /// <summary>
        /// Runs in two passes: the JSON pattern first, then the query pattern over its output.
        /// Example: {"access_token": "abc"} becomes {"access_token": "***"}, and
        /// ?access_token=abc&amp;x=1 becomes ?access_token=***&amp;x=1. Keys match regardless of
        /// case, and null or empty input comes back unchanged.
        /// </summary>
        public string Scrub(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            // Group 1 holds the key, colon and spacing, so only the quoted value is swapped and
            // the JSON stays well formed.
            var scrubbed = SecretJsonValue.Replace(content, m => m.Groups[1].Value + "\"" + Mask + "\"");
            // The value runs up to the next &, whitespace or double quote, so a URL inside a JSON
            // string is masked without consuming the closing quote.
            return SecretQueryValue.Replace(scrubbed, m => m.Groups[1].Value + Mask);
        }

        public async Task<SmartTableResult<AdsSyncLogItem>> SearchAsync(SmartTableParam param)
        {
            var query = _repository.Query();

            if (param.Search?.PredicateObject != null)
            {
                // PredicateObject is read dynamically. Each property that is present and non-null
                // adds one Where, and all of them combine with AND. A value that cannot be cast to
                // the expected type throws at runtime.
                dynamic filter = param.Search.PredicateObject;

                if (filter.AdsConnectionId != null)
                {
                    int connectionId = (int)filter.AdsConnectionId;
                    query = query.Where(x => x.AdsConnectionId == connectionId);
                }

                if (filter.AdsAccountId != null)
                {
                    int accountId = (int)filter.AdsAccountId;
                    query = query.Where(x => x.AdsAccountId == accountId);
                }

                if (filter.Platform != null)
                {
                    int platform = (int)filter.Platform;
                    // Enums are compared by their int values, so the filter must carry the numeric
                    // code.
                    query = query.Where(x => (int)x.Platform == platform);
                }

                if (filter.Direction != null)
                {
                    int direction = (int)filter.Direction;
                    query = query.Where(x => (int)x.Direction == direction);
                }

                if (filter.IsSuccess != null)
                {
                    bool isSuccess = (bool)filter.IsSuccess;
                    query = query.Where(x => x.IsSuccess == isSuccess);
                }

                if (filter.Keyword != null)
                {
                    // The keyword is trimmed and lowercased, and Action and ErrorMessage are
                    // lowercased in the query, so the match ignores case. A blank keyword adds no
                    // condition.
                    string keyword = ((string)filter.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x => x.Action.ToLower().Contains(keyword)
                            || (x.ErrorMessage != null && x.ErrorMessage.ToLower().Contains(keyword)));
                    }
                }

                if (filter.FromDate != null)
                {
                    DateTimeOffset fromDate = (DateTimeOffset)filter.FromDate;
                    // FromDate and ToDate are both inclusive bounds on CreatedTime.
                    query = query.Where(x => x.CreatedTime >= fromDate);
                }

                if (filter.ToDate != null)
                {
                    DateTimeOffset toDate = (DateTimeOffset)filter.ToDate;
                    query = query.Where(x => x.CreatedTime <= toDate);
                }
            }

            // With no sort requested, the newest calls come first.
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                param.Sort = new Sort { Predicate = nameof(AdsSyncLog.CreatedTime), Reverse = true };
            }

            var result = await query.ToSmartTableResultAsync(param, x => new AdsSyncLogItem
            {
                Id = x.Id,
                AdsConnectionId = x.AdsConnectionId,
                AdsAccountId = x.AdsAccountId,
                Platform = x.Platform,
                Direction = x.Direction,
                Action = x.Action,
                EntityLevel = x.EntityLevel,
                EntityId = x.EntityId,
                Endpoint = x.Endpoint,
                RequestJson = x.RequestJson,
                ResponseJson = x.ResponseJson,
                HttpStatusCode = x.HttpStatusCode,
                IsSuccess = x.IsSuccess,
                ErrorMessage = x.ErrorMessage,
                PlatformErrorCode = x.PlatformErrorCode,
                DurationMs = x.DurationMs,
                RecordCount = x.RecordCount,
                CreatedTime = x.CreatedTime,
                CreatedByUserName = x.CreatedByUserName
            });

            // Names are fetched only for connections on this page, in one query; rows without a
            // connection id are left out.
            var connectionIds = result.Items.Where(i => i.AdsConnectionId.HasValue).Select(i => i.AdsConnectionId!.Value).Distinct().ToList();
            var names = await _connectionRepository.Query()
                .Where(c => connectionIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);
            foreach (var item in result.Items)
            {
                // Display text comes from the enum descriptions. EntityLevel is optional, so its
                // text stays null when the level is null.
                item.PlatformStr = item.Platform.GetDescriptionSafe();
                item.DirectionStr = item.Direction.GetDescriptionSafe();
                item.EntityLevelStr = item.EntityLevel?.GetDescriptionSafe();
                // A connection id with no matching row gets a null name instead of failing.
                item.AdsConnectionName = item.AdsConnectionId.HasValue ? names.GetValueOrDefault(item.AdsConnectionId.Value) : null;
            }

            return result;
        }
    }
}
