// Stand-in for EPPlus 7's PictureLocation; EPPlus 4.5.3.3 can only embed pictures.
namespace OfficeOpenXml.Drawing;

/// <summary>Where a picture added to a drawing is kept.</summary>
public enum PictureLocation
{
    None = 0,
    Embed = 1,
    Link = 2,
    LinkAndEmbed = 3,
}
