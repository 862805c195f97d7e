/*
 * Result envelope that extends the framework's BaseResult with a stable error code, a payload and
 * several string lists. Ok sets Result to Ok, and Fail sets it to Error along with the code and
 * the affected field names.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Envelope for every Network/AgencyProfile action: stable <see cref="ErrorCode"/>.</summary>
public class AgencyProfileResult<T> : Lada.Framework.DTO.BaseResult
{
    /// <summary>Stable machine-readable code; see <see cref="AgencyProfileErrorCodes"/>.</summary>
    public string? ErrorCode { get; set; }
    public T? Data { get; set; }
    public List<string> Fields { get; set; } = [];
    public List<string> Missing { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Notices { get; set; } = [];
    public object? Current { get; set; }
    public static AgencyProfileResult<T> Ok(T? data, string message = "") => new() { Result = Lada.Framework.DTO.Result.Ok, Data = data, Message = message };
    /// <summary>
    /// A null fields argument gives an empty list; otherwise the sequence is copied into a new
    /// list.
    /// </summary>
    public static AgencyProfileResult<T> Fail(string errorCode, string message, IEnumerable<string>? fields = null) => new() { Result = Lada.Framework.DTO.Result.Error, ErrorCode = errorCode, Message = message, Fields = fields?.ToList() ?? [] };
}
