/*
 * Reasons a chat agent is or is not eligible for a new conversation, numbered 1 to 12.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatCandidateExclusion
{
    Busy = 1,
    Eligible = 2,
    Leave = 3,
    NotInChannelScope = 4,
    OutsideWorkingHours = 5,
    OverOpenCap = 6,
    PauseIncomingDisabled = 7,
    ReleaseCooldown = 8,
    Resigned = 9,
    StepAway = 10,
    VisibilityDenied = 11,
    WeightZero = 12,
}
