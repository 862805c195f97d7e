using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Mcp;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
}
