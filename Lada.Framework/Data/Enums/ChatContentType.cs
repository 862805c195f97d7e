/*
 * Kinds of chat message content, where Unknown is 0 and the others run 1 to 15.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatContentType
{
    Unknown = 0,
    Audio = 1,
    Card = 2,
    Emoji = 3,
    File = 4,
    Gif = 5,
    Image = 6,
    Link = 7,
    Location = 8,
    Other = 9,
    Sticker = 10,
    System = 11,
    Template = 12,
    Text = 13,
    Video = 14,
    Voice = 15,
}
