/*
 * Turns a user's role names into navigation flags for the franchise pricing screens, where each
 * right implies the weaker one: Founder grants manage, and manage grants export or view. Both
 * resolvers share this ladder and return all-false for null or empty roles.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Nav visibility for Chính sách nhượng quyền, resolved from the user's roles.
/// </summary>
public static class FranchisePriceNavPermissions
{
	private const string Founder = "Founder";

	public const string Manage = "FranchisePrice.Manage";
	public const string Export = "FranchisePrice.Export";

	public static FranchisePriceNavFlags Resolve(
		IReadOnlyCollection<string>? roles)
	{
		if (roles == null || roles.Count == 0)
		{
			return new FranchisePriceNavFlags(false, false);
		}

		bool founder = roles.Contains(Founder);
		bool canManage = founder || roles.Contains(Manage);
		// Export follows manage, so a user holding only Manage still gets CanExport true.
		bool canExport = canManage || roles.Contains(Export);
		return new FranchisePriceNavFlags(canManage, canExport);
	}

	/// <summary>View, then manage.</summary>
	public static FranchisePackageTierNavFlags ResolveTier(
		IReadOnlyCollection<string>? roles)
	{
		if (roles == null || roles.Count == 0)
		{
			return new FranchisePackageTierNavFlags(false, false);
		}

		bool founder = roles.Contains(Founder);
		bool canManage = founder
			|| roles.Contains(Manage);
		bool canView = canManage || roles.Contains(Export);
		// Positional order here is view then manage, the reverse of FranchisePriceNavFlags, so
		// keep the arguments aligned when either record changes.
		return new FranchisePackageTierNavFlags(canView, canManage);
	}

	/// <summary>Same gates as ResolveTier.</summary>
	public static FranchisePackageTierNavFlags ResolvePlan(
		IReadOnlyCollection<string>? roles) => ResolveTier(roles);
}

public sealed record FranchisePriceNavFlags(
	bool CanManage,
	bool CanExport);

public sealed record FranchisePackageTierNavFlags(
	bool CanView,
	bool CanManage);

public sealed record FranchisePriceActor(
	int UserId,
	string UserName);
