using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Premises
{
    /// <summary>
    /// A premise photo: Id is the link row's, MediaId the stored media's, Url where it is served.
    /// </summary>
    public class PremiseMediaDetail
    {
        public int Id { get; set; }
        public Guid MediaId { get; set; }
        public PremiseMediaType MediaType { get; set; }
        public string Url { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
    }
}
