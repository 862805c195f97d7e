/*
 * Immutable record tying an order code to its participant agency ids and a
 * FranchiseLedgerForecast.
 */
using Lada.Framework.Infrastructures.Services.Network;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record FranchiseOrderForecast(
    string OrderCode,
    IReadOnlyList<int> ParticipantAgencyIds,
    FranchiseLedgerForecast Forecast);
