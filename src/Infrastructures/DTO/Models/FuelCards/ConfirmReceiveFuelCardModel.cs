/*
 * Inputs for confirming receipt of a fuel-card handover and for returning a card, each with
 * optional notes and uploaded files that may be null.
 */
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

public class ConfirmReceiveFuelCardModel
{
    public int HandoverId { get; set; }
    public string? Notes { get; set; }
    public List<IFormFile>? Files { get; set; }
}

public class ReturnFuelCardModel
{
    public int FuelCardId { get; set; }
    public string? Notes { get; set; }
    public List<IFormFile>? Files { get; set; }
}
