/*
 * Three reconciliation priority levels, numbered 1 to 3 from low to high; the default 0 matches no
 * member.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances
{
    public enum ReconciliationPriority
    {
        Low = 1,
        Medium = 2,
        High = 3
    }
}
