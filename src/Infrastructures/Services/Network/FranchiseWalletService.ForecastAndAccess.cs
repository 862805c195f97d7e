/*
 * Builds the fee forecast for one order as seen from the agency wallet, and works out what wallet
 * rights a user has. ForecastOrderAsync first calls GetAccessAsync, then checks view rights, the
 * order id, whether the ledger has a forecast, and, for users without see-all rights, whether
 * their own agency takes part in the order. It then keeps the lines that carry an agency, loads
 * those agencies' names in one query, and sums amounts overall, per agency, and without
 * CustodyCodes lines. GetAccessAsync combines role flags with the user's agency row.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
///   Service nghiệp vụ Ví bưu cục cho layer BackEnd: resolve quyền (Tổng Bưu cục /
///   Bưu cục) và dựng DTO dự kiến phí của đơn.
/// </summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
	/// <summary>
	/// The checks run in a fixed order: access, order id, forecast lookup, then participation. The
	/// first one that fails returns a result with a message instead of throwing.
	/// </summary>
	public async Task<InternalPriceResult<FranchiseOrderForecastItem>> ForecastOrderAsync(int orderId, InternalPriceActor actor)
	{
		var access = await GetAccessAsync(actor.UserId);
		
		if (!access.CanViewEntries)
		{
			return InternalPriceResult<FranchiseOrderForecastItem>.Forbidden("Tài khoản chưa được xem Ví bưu cục.");
		}
		
		if (orderId <= 0)
		{
			return InternalPriceResult<FranchiseOrderForecastItem>.Fail("Chưa chọn đơn.");
		}
		
		var forecast = await _ledger.ForecastAsync(orderId);
		
		if (forecast == null)
		{
			return InternalPriceResult<FranchiseOrderForecastItem>.NotFound("Không tìm thấy đơn.");
		}

		if (!access.CanSeeAll && !forecast.ParticipantAgencyIds.Contains(access.OwnAgencyId))
		{
			return InternalPriceResult<FranchiseOrderForecastItem>.Forbidden("Bưu cục chỉ xem dự kiến phí của đơn bưu cục mình tham gia.");
		}
		
		var lines = forecast.Forecast?.Lines ?? Array.Empty<Lada.Framework.Infrastructures.Services.Network.FranchiseLedgerForecastLine>();
		// Lines with AgencyId 0 are dropped here, so they appear in no list, total or group below.
		var ownLines = lines.Where(l => l.AgencyId != 0).ToList();
		var agencyIds = ownLines.Select(l => l.AgencyId).Distinct().ToList();
		// Skips the database query when no line has an agency. A name falls back to Code and then
		// to the id as text, so agency 12 with neither shows "12".
		var names = agencyIds.Count == 0 
			? new Dictionary<int, string>()
			: await _agencyRepo.QueryAll().Where(a => agencyIds.Contains(a.Id))
				.ToDictionaryAsync(
					a => a.Id,
					a => a.Name ?? a.Code ?? a.Id.ToString()
				);
		
		var result = new FranchiseOrderForecastItem
		{
			OrderId = orderId,
			OrderCode = forecast.OrderCode,
			BasedOnProvisionalFee = forecast.Forecast?.BasedOnProvisionalFee ?? false,
			Lines = ownLines.Select(l => new FranchiseOrderForecastLineItem
			{
				AgencyId = l.AgencyId,
				AgencyName = names.GetValueOrDefault(l.AgencyId),
				Direction = l.Direction.ToString().ToLower(),
				Code = l.Code,
				Amount = l.Amount,
				SourceOrderItemCode = l.SourceOrderItemCode
			}).ToList(),
			Total = ownLines.Sum(l => l.Amount),
			GrossMargin = ownLines.Where(l => !CustodyCodes.Contains(l.Code)).Sum(l => l.Amount),
			Agencies = ownLines.GroupBy(l => l.AgencyId).Select(g => new FranchiseOrderForecastAgencyItem
			{
				AgencyId = g.Key,
				AgencyName = names.GetValueOrDefault(g.Key),
				Net = g.Sum(l => l.Amount),
				Lines = g.Count()
			}).ToList(),
			Issues = access.CanSeeAll ? (forecast.Forecast?.Issues.ToList() ?? new List<string>()) : new List<string>()
		};
		
		return InternalPriceResult<FranchiseOrderForecastItem>.Ok(result, "");
	}
	
	public async Task<FranchiseWalletAccess> GetAccessAsync(int userId)
	{
		// A non-positive id gets flags resolved from null roles, agency 0, no name, not franchise,
		// and no create right.
		if (userId <= 0)
			return new FranchiseWalletAccess(FranchiseWalletNavPermissions.Resolve(null), 0, null, false, false);

		var roles = await _roleResolver.GetRolesAsync(userId);
		var flags = FranchiseWalletNavPermissions.Resolve(roles);
		// This is narrowed again at the return for franchise agencies.
		var canCreate = flags.IsFounder || roles.Contains("Customer.CreateOrUpdate");
		
		// A missing user and a null AgencyId both end up as 0.
		var agencyId = (await _userRepo.Query().Where(u => u.Id == userId).Select(u => u.AgencyId).FirstOrDefaultAsync()).GetValueOrDefault();
		
		if (agencyId <= 0)
		{
			return new FranchiseWalletAccess(flags, 0, null, false, canCreate);
		}
		
		var agency = await _agencyRepo.Query().Where(a => a.Id == agencyId).Select(a => new { a.Name, a.AgencyType }).FirstOrDefaultAsync();
		var isFranchise = agency != null && agency.AgencyType == AgencyType.Franchise;
		
		// An agency id that matches no row is reported as 0; a franchise agency may create only when
		// the user is a founder.
		return new FranchiseWalletAccess(flags, agency == null ? 0 : agencyId, agency?.Name, isFranchise, canCreate && (flags.IsFounder || !isFranchise));
	}
}
