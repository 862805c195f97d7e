/*
 * Holds one ward's price row, produced by the context loader's price query.
 */
namespace Lada.Framework.Infrastructures.Services.Network;

public sealed record FranchisePortalAiPriceLine(string ProvinceName, string WardName, long FranchisePrice, long VolumeDeposit, int ExpectedVolume);
