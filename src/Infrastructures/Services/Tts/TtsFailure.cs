/*
 * Defines seven text-to-speech failure kinds; Rejected comes first, so it is the enum's zero
 * default value.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Microsoft.AspNetCore.SignalR;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts
{
    public enum TtsFailure
    {
        Rejected,
        Unauthorized,
        QuotaExhausted,
        RateLimited,
        Unavailable,
        Timeout,
        Pending
    }
}
