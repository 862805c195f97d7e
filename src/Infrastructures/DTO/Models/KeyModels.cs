namespace Soldevel.BackEnd.Infrastructures.DTO.Models;

/// <summary>
/// Generic model for accepting a list of IDs in action methods.
/// </summary>
public class KeyModels<T>
{
    /// <summary>
    /// Ids may be null when the request omits it; callers must treat null like an empty list.
    /// </summary>
    public List<T>? Ids { get; set; }
}
