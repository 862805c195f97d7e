/*
 * Carries a job post's integer Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

public class JobPostResult : BaseResult
{
    public int Id { get; set; }
}
