/*
 * Holds five yes/no answers for which fuel refill actions are allowed.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public sealed record FuelRefillNavFlags(
    bool CanApprove,
    bool CanUnapprove,
    bool CanEdit,
    bool CanDelete,
    bool CanExport);
