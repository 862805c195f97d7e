/*
 * Contract for placing, moving, deleting and finding agency media files and for building their
 * preview URLs; token validation is not part of it.
 */
using Lada.Framework.Data.Domains.Network;
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IAgencyMediaFileStore
{ Task<string?> PlaceNewAsync(string storedPath, bool approved); Task MoveAsync(string storedPath, bool approved); Task DeleteAllAsync(string storedPath); Task<string?> ResolveExistingAsync(string storedPath); string PreviewUrl(AgencyMedia media); }
