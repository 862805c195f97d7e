/*
 * Declares a synchronous evaluator that turns a component condition input into a condition result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IComponentConditionEvaluator
    {
        /// <summary>
        /// Because asOf is a parameter, a caller can evaluate at any chosen point in time.
        /// </summary>
        ComponentConditionResult Evaluate(ComponentConditionInput input, DateTimeOffset asOf);
    }
}
