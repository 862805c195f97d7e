namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Kết quả validate một audience line.</summary>
public sealed record AudienceCheck(string? Error, bool Forbidden = false)
{
    /// <summary>
    /// Ok has no error and is not forbidden; IsOk looks only at Error.
    /// </summary>
    public static readonly AudienceCheck Ok = new(null, false);

    public bool IsOk => Error is null;
}
