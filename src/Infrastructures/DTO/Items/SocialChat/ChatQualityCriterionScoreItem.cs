using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    /// <summary>
    /// One criterion's contribution: the raw measurement, its sample size and the normalised score
    /// it maps to.
    /// </summary>
    public class ChatQualityCriterionScoreItem
    {
        public string  Code              { get; set; } = string.Empty;
        public string  Name              { get; set; } = string.Empty;
        public string  Unit              { get; set; } = string.Empty;
        public decimal Weight            { get; set; }
        public decimal RawValue          { get; set; }
        public int     Sample            { get; set; }
        /// <summary>
        /// Only meaningful when CanScore is true; otherwise it stays at its default.
        /// </summary>
        public decimal NormalizedScore   { get; set; }
        public bool    CanScore          { get; set; }
        /// <summary>
        /// Direction decides whether GoodThreshold sits above or below BadThreshold.
        /// </summary>
        public ChatQualityDirection Direction { get; set; }
        public decimal GoodThreshold     { get; set; }
        public decimal BadThreshold      { get; set; }
        public string  ImprovementHint   { get; set; } = string.Empty;
    }
}
