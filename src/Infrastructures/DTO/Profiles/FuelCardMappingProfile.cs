/*
 * Builds a fuel card transaction display item from its entity by copying each field by hand rather
 * than through a mapper, filling in two values derived from the entity's data.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class FuelCardMappingProfile
{
    public static FuelCardTransactionItem ToItem(this FuelCardTransaction entity)
    {
        // CardNumber becomes an empty string when the FuelCard navigation is null, for example
        // when it was not loaded with the query. HasRefill is true only for a positive
        // FuelRefillId, so a null or 0 id both give false.
        return new FuelCardTransactionItem
        {
            Id = entity.Id,
            FuelCardId = entity.FuelCardId,
            CardNumber = entity.FuelCard?.CardNumber ?? string.Empty,
            TransactionDate = entity.TransactionDate,
            Amount = entity.Amount,
            RawAmount = entity.RawAmount,
            Currency = entity.Currency,
            TransactionType = entity.TransactionType,
            Location = entity.Location,
            Status = entity.Status,
            FuelRefillId = entity.FuelRefillId,
            HasRefill = (entity.FuelRefillId ?? 0) > 0,
            IsReconciled = entity.IsReconciled,
            IsPaidToBank = entity.IsPaidToBank,
            PaidToBank = entity.PaidToBank,
            ProcessNote = entity.ProcessNote,
            CreatedTime = entity.CreatedTime,
            FuelCardStatementId = entity.FuelCardStatementId
        };
    }
}
