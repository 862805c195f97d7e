/*
 * One content block used by products and topics: its type, an optional title of up to 512
 * characters, a sort position and a string payload.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class ProductBlockModel
{
    public int Id { get; set; }
    public ProductBlockType BlockType { get; set; }
    [MaxLength(512)]
    public string? Title { get; set; }
    public int SortOrder { get; set; }
    public string Payload { get; set; } = string.Empty;
}
