// Stand-in for EPPlus 7's Drawings.AddPicture(name, FileInfo, PictureLocation), handed on to
// EPPlus 4.5.3.3's AddPicture(name, FileInfo).
using OfficeOpenXml.Drawing;

namespace OfficeOpenXml;

public static class ExcelDrawingsExtensions
{
    /// <summary>
    /// Adds the picture file to the sheet's drawings. EPPlus 4.5.3.3 stores every picture inside
    /// the workbook, so a linked location is embedded as well.
    /// </summary>
    public static ExcelPicture AddPicture(this ExcelDrawings drawings, string name, FileInfo imageFile, PictureLocation location)
    {
        if (location == PictureLocation.None)
            throw new ArgumentException("A picture needs a location.", nameof(location));
        return drawings.AddPicture(name, imageFile);
    }
}
