/*
 * Carries one integer Id, with no checks.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class CustomerStatusModel
{
    public int Id { get; set; }
}
