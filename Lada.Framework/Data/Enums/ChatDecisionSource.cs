/*
 * Sources of a chat assignment decision, numbered 1 to 6.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatDecisionSource
{
    AutoDistribution = 1,
    BatchTimeout = 2,
    Inbound = 3,
    Load = 4,
    Replay = 5,
    SWEEP = 6,
}
