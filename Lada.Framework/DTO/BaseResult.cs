namespace Lada.Framework.DTO;

/// <summary>
/// Outcome of a service call: a code and a message for the user. A result that nobody sets
/// reports success, since the services set Result only on the paths that fail.
/// </summary>
public class BaseResult
{
    public Result Result { get; set; } = Result.Success;
    public string Message { get; set; }
}
