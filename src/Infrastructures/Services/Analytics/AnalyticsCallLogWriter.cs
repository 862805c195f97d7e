using Dapper;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Lada.Framework.Data.Domains.Analytics;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics
{
	// Ghi một dòng audit mỗi tool-call của các tool analytics vào bảng [AnalyticsCallLog].
	public sealed class AnalyticsCallLogWriter : IAnalyticsCallLogWriter
	{
		// Khớp cột [ParamsJson] NVARCHAR(4000).
		public const int MaxParamsLength = 4000;
		/// <summary>
		/// Appended only to ParamsJson when cut; other columns are cut with no suffix, so their
		/// stored length never exceeds the column width.
		/// </summary>
		private const string TruncatedSuffix = "…[cắt]";

		private readonly AnalyticsMcpSettings _settings;

		public AnalyticsCallLogWriter(AnalyticsMcpSettings settings) {
			_settings = settings;
		}

		public async Task WriteAsync(McpToolCompletion completion) {
			// The timestamp is taken here, before the connection opens, so CreatedTime records the
			// call's completion rather than the moment the insert ran.
			AnalyticsCallLog row = ToRow(completion, DateTimeOffset.Now);
			await using SqlConnection conn = new SqlConnection(_settings.MainConnectionString);
			// A short 10-second timeout keeps a slow audit insert from holding the caller for
			// long; any SQL failure propagates to the caller of WriteAsync.
			await conn.ExecuteAsync(
				@"INSERT INTO [dbo].[AnalyticsCallLog]
                    ([RequestId], [CreatedTime], [UserId], [Client], [Tool], [ParamsJson], [RowCount], [ElapsedMs], [Success], [ErrorCode])
                  VALUES
                    (@RequestId, @CreatedTime, @UserId, @Client, @Tool, @ParamsJson, @RowCount, @ElapsedMs, @Success, @ErrorCode)",
				row,
				commandTimeout: 10);
		}

		// Dòng audit từ một lần tool-call.
		public static AnalyticsCallLog ToRow(McpToolCompletion completion, DateTimeOffset now) {
			// Client lấy từ caller, rồi từ claim; chưa đăng nhập thì là "anonymous".
			System.Security.Claims.ClaimsPrincipal user = completion.User;
			bool authenticated = user?.Identity?.IsAuthenticated == true;
			// An explicit Caller wins even for an unauthenticated user; claims are read only when
			// the principal is authenticated.
			string client = completion.Caller?.Client ?? (authenticated ? McpPrincipal.GetClient(user) : "anonymous");

			return new AnalyticsCallLog {
				RequestId = Truncate(completion.RequestId, 64, string.Empty),
				CreatedTime = now,
				UserId = completion.Caller?.UserId ?? (authenticated ? McpPrincipal.GetUserId(user) : null),
				Client = Truncate(client, 100, string.Empty),
				Tool = Truncate(completion.Tool, 64, string.Empty),
				ParamsJson = SerializeParams(completion.Arguments),
				RowCount = completion.Outcome.Success ? completion.Outcome.RowCount : null,
				ElapsedMs = (int)Math.Min(completion.ElapsedMs, int.MaxValue),
				Success = completion.Outcome.Success,
				ErrorCode = Truncate(completion.Outcome.ErrorCode, 50, string.Empty),
			};
		}

		// Chuỗi params vào audit trail; rỗng/không có tham số → null hẳn, không '{}'.
		public static string SerializeParams(IDictionary<string, JsonElement>? arguments) {
			// A null or empty argument map stores NULL, never "{}", so "no parameters" has one
			// representation.
			if (arguments == null || arguments.Count == 0)
				return null;
			return Truncate(JsonSerializer.Serialize(arguments), MaxParamsLength, TruncatedSuffix);
		}

		// Cắt chuỗi quá max rồi thêm hậu tố. Ranh giới không cắt đôi cặp
		// surrogate: nếu char cuối là high surrogate thì lùi thêm 1.
		private static string Truncate(string value, int max, string suffix) {
			if (value == null || value.Length <= max)
				return value;
			// The result is exactly max characters: with max 4000 and a 6-char suffix, 3994 chars
			// are kept plus the suffix.
			int cut = max - suffix.Length;
			// Backing up one char keeps a surrogate pair whole; the result is then one char
			// shorter than max.
			if (cut > 0 && char.IsHighSurrogate(value[cut - 1]))
				cut--;
			return value.Substring(0, cut) + suffix;
		}
	}
}
