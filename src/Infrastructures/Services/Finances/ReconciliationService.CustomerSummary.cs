/*
 * Builds one page of per-customer totals for orders at the OrderWaitForPayment stage, as seen by a
 * given user. The user's roles set the confirm and transfer flags. The database query filters
 * orders by stage, by which staff the user may see, and by optional search fields. The matching
 * orders are then loaded into memory, where they are grouped by customer, sorted and paged. Each
 * customer row also gets a separate query for its transferred reconciliations.
 */
using System.Linq.Expressions;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public partial class ReconciliationService : IReconciliationService
{
	/// <inheritdoc />
	public async Task<SmartTableResult<CustomerReconciliationSummaryItem>> GetCustomerSummaryAsync(
		SmartTableParam param,
		int userId)
	{
		var userRoles = await _userService.GetRolesAsync(userId);
		// Role names are compared ignoring case, and the Founder role grants both the confirm and
		// the transfer flag without needing either specific role.
		var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
		var canConfirm = isFounder || userRoles.Any(r => r.Equals("Reconciliation.Confirm", StringComparison.OrdinalIgnoreCase));
		var canTransfer = isFounder || userRoles.Any(r => r.Equals("Reconciliation.Transfer", StringComparison.OrdinalIgnoreCase));

		var query = _orderRepository.Query()
			.Include(o => o.OrderFin)
			.Include(o => o.Customer)
			.Where(o => o.OrderFin.CodStage == OrderFinEnum.OrderCodStage.OrderWaitForPayment);

		var visibility = await _visibilityResolver.ResolveAsync(userId);
		// An unrestricted user skips staff filtering; a restricted user with no visible staff gets
		// an empty result before any orders are loaded.
		if (!visibility.Unrestricted)
		{
			if (visibility.IsEmpty)
			{
				return new SmartTableResult<CustomerReconciliationSummaryItem>
				{
					Items = [],
					TotalRecord = 0,
					NumberOfPages = 0
				};
			}

			// The visible staff ids are enumerated once into a list, so the query filter uses a
			// fixed set of ids.
			var visibleIds = visibility.VisibleStaffIds.ToList();
			// An order is kept when the customer's manager is visible, or when any of its
			// co-managers that is not deleted is visible.
			query = query.Where(o =>
				visibleIds.Contains(o.Customer.ManagerId)
				|| o.Customer.CoManagers.Any(cm => visibleIds.Contains(cm.UserId) && !cm.IsDeleted));
		}

		if (param.Search?.PredicateObject != null)
		{
			if (param.Search.PredicateObject.Keyword != null)
			{
				// The keyword is trimmed and lowercased. Name and email are matched lowercased,
				// while the phone number is matched against the keyword exactly as typed.
				var keyword = ((string)param.Search.PredicateObject.Keyword)
					.Trim()
					.ToLower();

				if (!string.IsNullOrEmpty(keyword))
				{
					query = query.Where(o =>
						o.Customer.FullName.ToLower().Contains(keyword)
						|| o.Customer.PhoneNumber.Contains(keyword)
						|| (!string.IsNullOrEmpty(o.Customer.Email) && o.Customer.Email.ToLower().Contains(keyword)));
				}
			}

			// The date filter applies only when both bounds are given. It widens them to whole
			// days, so a start of the 5th at 14:00 becomes the start of the 5th.
			if (param.Search.PredicateObject.CreatedStart != null && param.Search.PredicateObject.CreatedEnd != null)
			{
				DateTimeOffset createdStart = param.Search.PredicateObject.CreatedStart;
				DateTimeOffset createdEnd = param.Search.PredicateObject.CreatedEnd;
				var startParam = DateTimeHelper.StartOfDay(createdStart);
				var endParam = DateTimeHelper.EndOfDay(createdEnd);
				query = query.Where(o => o.CreatedTime >= startParam && o.CreatedTime <= endParam);
			}

			if (param.Search.PredicateObject.CustomerId != null)
			{
				int customerId = (int)param.Search.PredicateObject.CustomerId;
				// A customer id of zero or less adds no filter.
				if (customerId > 0)
				{
					query = query.Where(o => o.CustomerId == customerId);
				}
			}

			if (param.Search.PredicateObject.MinCodAmount != null)
			{
				decimal minAmount = param.Search.PredicateObject.MinCodAmount;
				// Zero or negative amounts count as no bound. The same rule applies to the maximum
				// below.
				if (minAmount > 0)
				{
					query = query.Where(o => o.OrderFin.CollectAmount >= minAmount);
				}
			}

			if (param.Search.PredicateObject.MaxCodAmount != null)
			{
				decimal maxAmount = param.Search.PredicateObject.MaxCodAmount;
				if (maxAmount > 0)
				{
					query = query.Where(o => o.OrderFin.CollectAmount <= maxAmount);
				}
			}
		}

		// Every matching order is loaded here, so the grouping, sorting, counting and paging that
		// follow all run in memory over the full filtered set.
		var allItems = await query.ToListAsync();

		// All orders of one customer come from the same Customer row, so the extra key fields keep
		// one group per customer while carrying the contact details. Missing OrderFin values count
		// as zero in the sums.
		var groupedData = allItems
			.GroupBy(o => new
			{
				o.CustomerId,
				o.Customer.FullName,
				o.Customer.PhoneNumber,
				o.Customer.Email
			})
			.Select(g => new CustomerReconciliationSummaryItem
			{
				CustomerId = g.Key.CustomerId,
				CustomerName = g.Key.FullName,
				CustomerPhone = g.Key.PhoneNumber,
				CustomerEmail = g.Key.Email,

				PendingOrderCount = g.Count(),
				PendingCodAmount = g.Sum(o => o.OrderFin?.CollectAmount ?? 0),
				EstimatedFeeAmount = g.Sum(o => o.OrderFin?.TotalFee ?? 0),
				EstimatedReconciliationAmount = g.Sum(o => o.OrderFin?.ReconciliationAmount ?? 0),

				OldestOrderDate = g.Min(o => o.CreatedTime),
				LatestOrderDate = g.Max(o => o.CreatedTime),
			})
			.AsQueryable();

		// With no sort predicate, rows sort by pending amount, largest first. An unknown predicate
		// also falls back to pending amount, in the requested direction.
		if (string.IsNullOrEmpty(param.Sort?.Predicate))
		{
			groupedData = groupedData.OrderByDescending(c => c.PendingCodAmount);
		}
		else
		{
			if (param.Sort.Reverse)
			{
				groupedData = param.Sort.Predicate.ToLower() switch
				{
					"customername" => groupedData.OrderByDescending(c => c.CustomerName),
					"customerphone" => groupedData.OrderByDescending(c => c.CustomerPhone),
					"pendingordercount" => groupedData.OrderByDescending(c => c.PendingOrderCount),
					"pendingcodamount" => groupedData.OrderByDescending(c => c.PendingCodAmount),
					"estimatedfeeamount" => groupedData.OrderByDescending(c => c.EstimatedFeeAmount),
					"estimatedreconciliationamount" => groupedData.OrderByDescending(c => c.EstimatedReconciliationAmount),
					"estimatednetamount" => groupedData.OrderByDescending(c => c.EstimatedNetAmount),
					"oldestorderdate" => groupedData.OrderByDescending(c => c.OldestOrderDate),
					"latestorderdate" => groupedData.OrderByDescending(c => c.LatestOrderDate),
					_ => groupedData.OrderByDescending(c => c.PendingCodAmount)
				};
			}
			else
			{
				groupedData = param.Sort.Predicate.ToLower() switch
				{
					"customername" => groupedData.OrderBy(c => c.CustomerName),
					"customerphone" => groupedData.OrderBy(c => c.CustomerPhone),
					"pendingordercount" => groupedData.OrderBy(c => c.PendingOrderCount),
					"pendingcodamount" => groupedData.OrderBy(c => c.PendingCodAmount),
					"estimatedfeeamount" => groupedData.OrderBy(c => c.EstimatedFeeAmount),
					"estimatedreconciliationamount" => groupedData.OrderBy(c => c.EstimatedReconciliationAmount),
					"estimatednetamount" => groupedData.OrderBy(c => c.EstimatedNetAmount),
					"oldestorderdate" => groupedData.OrderBy(c => c.OldestOrderDate),
					"latestorderdate" => groupedData.OrderBy(c => c.LatestOrderDate),
					_ => groupedData.OrderBy(c => c.PendingCodAmount)
				};
			}
		}

		var resultItems = groupedData.ToList();

		foreach (var summary in resultItems)
		{
			// One query runs per customer, over all customers before paging. It counts and sums
			// only Transferred reconciliations, ignoring the date and amount filters.
			var completedReconciliations = await _reconciliationRepository.Query()
				.Where(r => r.CustomerId == summary.CustomerId && r.Status == ReconciliationStatus.Transferred)
				.ToListAsync();

			summary.CompletedReconciliationCount = completedReconciliations.Count;
			summary.CompletedReconciliationAmount = completedReconciliations.Sum(r => r.NetAmount);
			summary.CanConfirm = canConfirm;
			summary.CanTransfer = canTransfer;
		}

		var totalRecords = resultItems.Count;

		// Missing or invalid paging values are replaced with page 1 and size 15 directly on the
		// caller's param object.
		if (param.Pagination.PageIndex <= 0)
			param.Pagination.PageIndex = 1;

		if (param.Pagination.PageSize <= 0)
			param.Pagination.PageSize = 15;

		var pagedItems = resultItems
			.Skip(param.Pagination.Start)
			.Take(param.Pagination.PageSize)
			.ToList();

		// Page count rounds up, so 31 customers at size 15 give ceil(2.07) = 3 pages.
		return new SmartTableResult<CustomerReconciliationSummaryItem>
		{
			Items = pagedItems,
			TotalRecord = totalRecords,
			NumberOfPages = (int)Math.Ceiling((double)totalRecords / param.Pagination.PageSize)
		};
	}
}
