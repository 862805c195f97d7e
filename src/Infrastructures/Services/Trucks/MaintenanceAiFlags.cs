namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>Co hien control cua man sua xe.</summary>
public sealed record MaintenanceAiFlags(
    bool CanAiRead,
    bool CanSaveAlias,
    bool CanCreateComponentType,
    bool CanCreateAttribute,
    bool CanManageComponent,
    string? DisabledReason);
