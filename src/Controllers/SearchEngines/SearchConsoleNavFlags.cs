/*
 * Immutable value record holding two booleans, CanView and CanManage.
 */
namespace Soldevel.BackEnd.Controllers.SearchEngines;

public sealed record SearchConsoleNavFlags(bool CanView, bool CanManage);
