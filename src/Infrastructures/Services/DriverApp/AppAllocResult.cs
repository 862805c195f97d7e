using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp;

/// <summary>
/// A driver-app answer carrying a value, or only a message when there is none to give (then the
/// result is NotFound and Data stays default).
/// </summary>
public class AppAllocResult<T> : BaseResult
{
    public T? Data { get; set; }

    public AppAllocResult()
    {
    }

    public AppAllocResult(string message)
    {
        Result = Lada.Framework.DTO.Result.NotFound;
        Message = message;
    }

    public AppAllocResult(T data, string? message = null)
    {
        Data = data;
        Message = message ?? string.Empty;
    }
}
