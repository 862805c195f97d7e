/*
 * COD, source fee and destination fee of an order, and their sum.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public readonly record struct HeldAmounts(decimal Cod, decimal SourceFee, decimal DestFee)
    {
        public decimal Total => Cod + SourceFee + DestFee;
    }
}
