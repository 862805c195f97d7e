namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    /// <summary>
    /// One column of an exported sheet: its position, header and the item property it shows.
    /// </summary>
    public class ExportColumnInfo
    {
        public int Index { get; set; }
        public string Header { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public double Width { get; set; }
    }
}
