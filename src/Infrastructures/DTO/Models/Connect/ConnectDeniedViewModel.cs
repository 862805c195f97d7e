/*
 * Title and message for a denied page; Title has a preset default and Message starts empty.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Connect;

public class ConnectDeniedViewModel
{
    public string Title { get; set; } = "Không cấp quyền";
    public string Message { get; set; } = string.Empty;
}
