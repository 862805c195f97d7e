namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    /// <summary>
    /// One line read off a maintenance slip, with how it matched the catalogue. ActionType holds a
    /// MaintenanceActionType value, null when the slip names no action.
    /// </summary>
    public class MaintenanceSlipLineItem
    {
        public int Index { get; set; }
        public string RawText { get; set; }
        public string NormalizedName { get; set; }
        public string Kind { get; set; }
        public decimal? Quantity { get; set; }
        public string Unit { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Amount { get; set; }
        public int? ActionType { get; set; }
        public string Position { get; set; }
        public MaintenanceSlipLineMatchItem Match { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
}
