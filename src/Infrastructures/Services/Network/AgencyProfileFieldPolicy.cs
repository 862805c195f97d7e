/*
 * Decides, per field group, who may write, propose or upload. Each rule lists the roles that grant
 * direct write and how an own-scope holder of AgencyProfile.ManageOwn may act. CanWrite is the
 * base check, and the other predicates are built on it. A founder can write every defined group.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record AgencyFieldRule(AgencyFieldGroup Group, IReadOnlyList<string> WriteRoles,
    AgencyManageOwnMode ManageOwn, bool ViaUpdate);

public static class AgencyProfileFieldPolicy
{
    /// <summary>
    /// RuleFor takes the first match, so a later duplicate entry for a group would be ignored.
    /// Status accepts either of its two roles.
    /// </summary>
    public static readonly IReadOnlyList<AgencyFieldRule> Rules = [
        new(AgencyFieldGroup.IdentityCore, ["AgencyProfile.Update"], AgencyManageOwnMode.Forbidden, true),
        new(AgencyFieldGroup.Contact, ["AgencyProfile.Update"], AgencyManageOwnMode.Proposal, true),
        new(AgencyFieldGroup.IdentityLegal, ["AgencyProfile.Update"], AgencyManageOwnMode.Forbidden, true),
        new(AgencyFieldGroup.Hours, ["AgencyProfile.Hours"], AgencyManageOwnMode.Direct, false),
        new(AgencyFieldGroup.Location, ["AgencyProfile.Update"], AgencyManageOwnMode.Direct, true),
        new(AgencyFieldGroup.Content, ["AgencyProfile.Update"], AgencyManageOwnMode.Proposal, true),
        new(AgencyFieldGroup.ServiceArea, ["AgencyProfile.Update"], AgencyManageOwnMode.Proposal, true),
        new(AgencyFieldGroup.Capability, ["AgencyProfile.Update"], AgencyManageOwnMode.Forbidden, true),
        new(AgencyFieldGroup.Seo, ["AgencyProfile.Update"], AgencyManageOwnMode.Forbidden, true),
        new(AgencyFieldGroup.Routes, ["AgencyProfile.Routes"], AgencyManageOwnMode.Proposal, false),
        new(AgencyFieldGroup.PageSettings, ["AgencyProfile.Update"], AgencyManageOwnMode.Proposal, true),
        new(AgencyFieldGroup.Staff, ["AgencyProfile.Staff"], AgencyManageOwnMode.Proposal, false),
        new(AgencyFieldGroup.Media, ["AgencyProfile.Media"], AgencyManageOwnMode.UploadPending, false),
        new(AgencyFieldGroup.Relationship, ["AgencyProfile.Update"], AgencyManageOwnMode.Forbidden, true),
        new(AgencyFieldGroup.Status, ["AgencyProfile.SetStatus", "AgencyProfile.Close"], AgencyManageOwnMode.Forbidden, false)];

    /// <summary>
    /// Throws for a defined group that has no rule.
    /// </summary>
    public static AgencyFieldRule RuleFor(AgencyFieldGroup group) => Rules.FirstOrDefault(r => r.Group == group)
        ?? throw new ArgumentOutOfRangeException(nameof(group), group, "Nhóm trường không có trong chính sách.");

    public static bool CanWrite(AgencyFieldGroup group, AgencyProfileScope scope)
    {
        // Undefined groups and None scope are denied before the founder check, so even a founder
        // gets false.
        if (!Enum.IsDefined(group) || scope.Kind == AgencyProfileScopeKind.None) return false;
        if (scope.IsFounder) return true;
        var rule = RuleFor(group);
        if (rule.WriteRoles.Any(r => scope.Roles.Contains(r))) return true;
        // Without a listed role, only own-scope ManageOwn holders can write, and only for groups
        // marked Direct (Hours and Location).
        return OwnModeIs(rule, AgencyManageOwnMode.Direct, scope);
    }

    public static bool CanUploadMedia(AgencyProfileScope scope)
        => CanWrite(AgencyFieldGroup.Media, scope) || OwnModeIs(RuleFor(AgencyFieldGroup.Media), AgencyManageOwnMode.UploadPending, scope);

    /// <summary>
    /// Requires All scope, so someone who can write but has Own scope uploads without
    /// self-approval.
    /// </summary>
    public static bool CanSelfApproveUpload(AgencyProfileScope scope)
        => scope.Kind == AgencyProfileScopeKind.All && CanWrite(AgencyFieldGroup.Media, scope);

    /// <summary>
    /// Owners without write access may reorder only Gallery items.
    /// </summary>
    public static bool CanReorderMedia(AgencyMediaRole role, AgencyProfileScope scope)
        => CanWrite(AgencyFieldGroup.Media, scope)
        || (role == AgencyMediaRole.Gallery && OwnModeIs(RuleFor(AgencyFieldGroup.Media), AgencyManageOwnMode.UploadPending, scope));

    public static bool CanPropose(AgencyFieldGroup group, AgencyProfileScope scope)
    {
        // Proposing is only for those who cannot write; a founder therefore never has proposable
        // groups.
        if (!Enum.IsDefined(group) || CanWrite(group, scope)) return false;
        var rule = RuleFor(group);
        return OwnModeIs(rule, AgencyManageOwnMode.Proposal, scope);
    }

    /// <summary>
    /// Preserves the order of Rules.
    /// </summary>
    public static IReadOnlyList<AgencyFieldGroup> Proposable(AgencyProfileScope scope)
        => Rules.Where(r => CanPropose(r.Group, scope)).Select(r => r.Group).ToList();

    /// <summary>
    /// All three conditions must hold: the rule's mode, Own scope, and the ManageOwn role.
    /// </summary>
    private static bool OwnModeIs(AgencyFieldRule rule, AgencyManageOwnMode mode, AgencyProfileScope scope)
        => rule.ManageOwn == mode && scope.Kind == AgencyProfileScopeKind.Own && scope.Roles.Contains("AgencyProfile.ManageOwn");

    public static IReadOnlyList<AgencyFieldGroup> Allowed(AgencyProfileScope scope)
        => Rules.Where(r => CanWrite(r.Group, scope)).Select(r => r.Group).ToList();
}
