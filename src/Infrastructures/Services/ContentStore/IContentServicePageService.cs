/*
 * Declares one read operation that returns all content service pages as a plain list, with no
 * paging or filter parameters.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IContentServicePageService
{
    Task<List<ContentServicePageItem>> List();
}
