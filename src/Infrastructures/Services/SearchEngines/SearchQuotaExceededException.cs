using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
/// <summary>
/// Ngoại lệ khi vượt quota — tách khỏi HttpRequestException để caller xử lý riêng.
/// </summary>
public sealed class SearchQuotaExceededException : Exception
{
    /// <summary>
    /// Only the message is kept; no inner exception or status code is carried.
    /// </summary>
    public SearchQuotaExceededException(string message) : base(message) { }
}
