/*
 * Request to set the status of one post, recording the id and name of the user making the change.
 */
using Lada.Framework.Data.Domains.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class PostStatusModel
{
    public int Id { get; set; }
    public PostStatus Status { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}
