/*
 * Hashes the content fields of a job post through ContentFingerprint.Hash, so equal content gives
 * an equal fingerprint.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.Hr;

namespace Lada.Framework.Infrastructures.Services;

public class JobPostFingerprint : IContentFingerprint<JobPost>
{
    /// <summary>
    /// Numbers use the invariant culture and dates the round-trip "O" format, so the hash does not
    /// depend on the server's culture.
    /// </summary>
    public string Compute(JobPost entity) => ContentFingerprint.Hash(
        entity.Title, entity.Position, entity.Description, entity.ExperienceRequirements, entity.WorkingAddress,
        entity.JobType, entity.Thumbnail, entity.OgImage,
        entity.MinSalary.ToString(CultureInfo.InvariantCulture), entity.MaxSalary.ToString(CultureInfo.InvariantCulture),
        entity.StartDate.ToString("O"), entity.EndDate.ToString("O"));
}
