namespace Lada.Framework.Data.Enums;

/// <summary>
/// How much of other users' data an account sees. The code names some scopes twice
/// (SelfOnly/ViewOwn, Subordinates/ViewTeam, All/ViewAll/LocationAll); each pair is one value.
/// </summary>
public enum DataAccessScope
{
    /// <summary>No preference row: the caller's own data only, as SelfOnly where checked.</summary>
    Default = 0,
    SelfOnly = 1,
    ViewOwn = SelfOnly,
    Subordinates = 2,
    ViewTeam = Subordinates,
    Branch = 3,
    All = 4,
    ViewAll = All,
    LocationAll = All,
}
