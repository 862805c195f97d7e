/*
 * Turns a caller's role names into wallet navigation flags, and combines those flags with the
 * caller's own agency to answer per-agency access questions. It also reads entry-search filters
 * from a JSON predicate. Resolve builds a FranchiseWalletNavFlags from the roles, and
 * FranchiseWalletAccess wraps those flags with the own-agency id, name and franchise marker. Its
 * computed properties derive every access check from that state, and a parsed search can be
 * attached through the init-only Search property.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class FranchiseWalletNavPermissions
{
    public const string Founder = "Founder";
    public const string View = "FranchiseWallet.View";
    public const string Manage = "FranchiseWallet.Manage";
    public const string Approve = "FranchiseWallet.Approve";
    public const string Withdraw = "FranchiseWallet.Withdraw";
    public const string Treasury = "FranchiseWallet.Treasury";
    public const string Config = "FranchiseWallet.Config";
    public const string CustomerUpdate = "Customer.CreateOrUpdate";
    public const string CustomerRead = "Customer.GetById";

    /// <summary>
    /// Comma-joined lists of the permission names above; being constants, they can be used wherever
    /// a compile-time string is required.
    /// </summary>
    public const string ViewRoles = View + "," + Manage + "," + Approve;
    public const string AdminRoles = Manage + "," + Approve;
    public const string ListWalletRoles = Manage + "," + Approve + "," + Config + "," + Treasury;
    public const string FundsViewRoles = View + "," + Withdraw + "," + Manage + "," + Approve + "," + Treasury;

    public static FranchiseWalletNavFlags Resolve(
        IReadOnlyCollection<string> roles)
    {
        // A null or empty role collection yields all seven flags false, including IsFounder.
        if (roles == null || roles.Count == 0)
        {
            return new FranchiseWalletNavFlags(
                false, false, false, false, false, false, false);
        }

        // Founder switches on every flag, so roles {"Founder"} alone gives seven true values
        // whatever else is present.
        var isFounder = roles.Contains(Founder);
        return new FranchiseWalletNavFlags(
            isFounder,
            isFounder || roles.Contains(Manage),
            isFounder || roles.Contains(Approve),
            isFounder || roles.Contains(View),
            isFounder || roles.Contains(Config),
            isFounder || roles.Contains(Withdraw),
            isFounder || roles.Contains(Treasury));
    }
}

public sealed record FranchiseWalletNavFlags(
    bool IsFounder,
    bool CanManage,
    bool CanApprove,
    bool HasViewRole,
    bool CanConfig = false,
    bool CanWithdraw = false,
    bool CanTreasury = false)
{
    /// <summary>
    /// Manage or Approve alone is enough to see every agency; View, Config, Withdraw and Treasury
    /// are not.
    /// </summary>
    public bool CanSeeAll => CanManage || CanApprove;
}

public sealed record FranchiseWalletAccess(
    FranchiseWalletNavFlags Flags,
    int OwnAgencyId,
    string OwnAgencyName,
    bool OwnAgencyIsFranchise,
    bool CanEditCustomerOwner)
{
    public bool CanSeeAll => Flags.CanSeeAll;

    /// <summary>
    /// Own-agency viewing needs all three conditions: a View role with OwnAgencyId 0, or with a
    /// non-franchise agency, gives false.
    /// </summary>
    public bool CanViewOwn => Flags.HasViewRole
                              && OwnAgencyId > 0
                              && OwnAgencyIsFranchise;

    /// <summary>
    /// Ids of zero or below are refused even for see-all callers. A View-only caller with own
    /// agency 12 gets true for 12 and false for 13.
    /// </summary>
    public bool CanAccessAgency(int agencyId) =>
        agencyId > 0
        && (CanSeeAll || (CanViewOwn && agencyId == OwnAgencyId));

    public bool CanWithdrawOwn => Flags.CanWithdraw
                                  && OwnAgencyId > 0
                                  && OwnAgencyIsFranchise;

    public bool IsTreasury => Flags.CanTreasury;

    /// <summary>
    /// Treasury sees funds of any positive agency id, and a Withdraw-only caller sees its own
    /// agency's funds even without the View role.
    /// </summary>
    public bool CanSeeFunds(int agencyId) =>
        agencyId > 0
        && (CanSeeAll || IsTreasury
            || ((CanViewOwn || CanWithdrawOwn) && agencyId == OwnAgencyId));

    public bool CanSeeAllFunds => CanSeeAll || IsTreasury;

    public bool CanViewEntries => CanSeeAll || CanViewOwn;

    /// <summary>
    /// Config or Treasury grants listing of wallets, though neither grants CanAccessAgency for a
    /// given agency.
    /// </summary>
    public bool CanListWallets => CanSeeAll || Flags.CanConfig || IsTreasury;

    public bool CanManage => Flags.CanManage;

    /// <summary>The agencies an own-agency viewer is limited to (its own), by id and name; empty otherwise.</summary>
    public IReadOnlyDictionary<int, string> Agencies => CanViewOwn
        ? new Dictionary<int, string> { [OwnAgencyId] = OwnAgencyName ?? string.Empty }
        : new Dictionary<int, string>();

    /// <summary>Set when the caller sees only its own agency.</summary>
    public int? SingleAgencyId => !CanSeeAll && CanViewOwn ? OwnAgencyId : null;

    /// <summary>The entry search filters of the request, narrowing the caller's scope.</summary>
    public FranchiseWalletEntrySearch? Search { get; init; }
}

/// <summary>Filters of an entry search: agency, event, status and event-time range.</summary>
public sealed record FranchiseWalletEntrySearch(
    int? AgencyId,
    Lada.Framework.Data.Domains.Network.WalletEventType? EventType,
    Lada.Framework.Data.Domains.Network.WalletEntryStatus? Status,
    DateTimeOffset? FromDate,
    DateTimeOffset? ToDate)
{
    /// <summary>Reads the filters from the table's predicate object; null when none is given.</summary>
    public static FranchiseWalletEntrySearch? From(Newtonsoft.Json.Linq.JObject? predicate)
    {
        if (predicate == null) return null;
        // Keys match case-insensitively. A missing key, a JSON null or a blank value gives null,
        // and anything else is trimmed. The number and date helpers build on this, so unparsable
        // text also ends as null.
        string? text(string key) => predicate.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t)
            && t.Type != Newtonsoft.Json.Linq.JTokenType.Null && !string.IsNullOrWhiteSpace(t.ToString()) ? t.ToString().Trim() : null;
        int? number(string key) => int.TryParse(text(key), out var v) ? v : null;
        // Parsed with invariant culture, and a string without an offset is taken in the running
        // machine's local time zone.
        DateTimeOffset? date(string key) => DateTimeOffset.TryParse(text(key), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var v) ? v : null;

        // An agencyId of zero or below is dropped. Each bound accepts its long key first and falls
        // back to the short one, so "fromDate" wins over "from".
        var search = new FranchiseWalletEntrySearch(
            number("agencyId") is > 0 and var a ? a : null,
            number("eventType") is { } e ? (Lada.Framework.Data.Domains.Network.WalletEventType)e : null,
            number("status") is { } s ? (Lada.Framework.Data.Domains.Network.WalletEntryStatus)s : null,
            date("fromDate") ?? date("from"),
            // A "to" date is its whole day in +7, as the lead and access-code searches read it: the
            // bound is that day's last moment, which the search keeps with EventAt <= ToDate.
            (FranchiseLeadSearchFilter.Date(predicate, "toDate") ?? FranchiseLeadSearchFilter.Date(predicate, "to")) is { } to
                ? new DateTimeOffset(to.AddDays(1), TimeSpan.FromHours(7)).AddTicks(-1) : null);
        // Record value equality: when no filter survived parsing, the result is null, the same as
        // a missing predicate.
        return search == new FranchiseWalletEntrySearch(null, null, null, null, null) ? null : search;
    }
}
