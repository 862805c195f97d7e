/*
 * Recomputes content fingerprints for every live URL record that points to a live post, product or
 * job post. Each entity's fingerprint is passed with the URL record to Apply, which hands it to
 * ContentFingerprint.Stamp and tallies the outcome in two counters that Execute shares with it by
 * reference. Products are fingerprinted together with their non-deleted blocks. Changes are saved
 * once, after all three passes, and any failure is logged and rethrown.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Backstop ban đêm cho the cham noi dung: tinh lai dau van tay theo noi dung du lieu moi nhat.
/// </summary>
public class UrlContentFingerprintJob
{
    private readonly LadaDbContext _context;
    private readonly ILogger<UrlContentFingerprintJob> _logger;
    private readonly IContentFingerprint<Post> _postFingerprint;
    private readonly ProductFingerprint _productFingerprint;
    private readonly IContentFingerprint<Lada.Framework.Data.Domains.Hr.JobPost> _jobPostFingerprint;

    public UrlContentFingerprintJob(
        LadaDbContext context,
        ILogger<UrlContentFingerprintJob> logger,
        IContentFingerprint<Post> postFingerprint,
        ProductFingerprint productFingerprint,
        IContentFingerprint<Lada.Framework.Data.Domains.Hr.JobPost> jobPostFingerprint)
    {
        _context = context;
        _logger = logger;
        _postFingerprint = postFingerprint;
        _productFingerprint = productFingerprint;
        _jobPostFingerprint = jobPostFingerprint;
    }

    public async Task<BaseResult> Execute()
    {
        var result = new BaseResult { Result = Result.Success };
        var now = DateTimeHelper.CurrentTime();
        var filled = 0;
        var changed = 0;

        try
        {
            // URL bai viet / tin tuyen dung / san pham — moi URL tu tinh tu do.
            var postUrls = await _context.Set<UrlRecord>()
                .Include(u => u.Post)
                .Where(u => !u.IsDeleted && u.PostId != null && u.Post != null && !u.Post.IsDeleted)
                .ToListAsync();

            foreach (var u in postUrls)
            {
                Apply(u, _postFingerprint.Compute(u.Post!), now, ref filled, ref changed);
            }

            var productUrls = await _context.Set<UrlRecord>()
                .Include(u => u.Product)
                .Where(u => !u.IsDeleted && u.ProductId != null && u.Product != null && !u.Product.IsDeleted)
                .ToListAsync();

            // The IDs are collected so that blocks for every product are loaded in one query
            // instead of one query per URL.
            var productIds = productUrls.Select(u => u.ProductId!.Value).ToList();
            var blocks = await _context.Set<Lada.Framework.Data.Domains.Cms.ProductBlock>()
                .Where(b => !b.IsDeleted && productIds.Contains(b.ProductId))
                .ToListAsync();
            // Grouping by ProductId gives each product its block list; a product with no live
            // blocks gets no entry here.
            var blocksByProduct = blocks.GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var u in productUrls)
            {
                // When a product has no blocks, an empty list is passed instead of null. For
                // example, if product 7 has no rows in blocksByProduct, its fingerprint is
                // computed from the product alone.
                var productBlocks = blocksByProduct.TryGetValue(u.ProductId!.Value, out var bs) ? bs : new List<Lada.Framework.Data.Domains.Cms.ProductBlock>();
                Apply(u, _productFingerprint.Compute(u.Product!, productBlocks), now, ref filled, ref changed);
            }

            var jobUrls = await _context.Set<UrlRecord>()
                .Include(u => u.JobPost)
                .Where(u => !u.IsDeleted && u.JobPostId != null && u.JobPost != null && !u.JobPost.IsDeleted)
                .ToListAsync();

            foreach (var u in jobUrls)
            {
                Apply(u, _jobPostFingerprint.Compute(u.JobPost!), now, ref filled, ref changed);
            }

            // Nothing is saved when neither counter moved, so a run that finds no fills or changes
            // writes nothing to the database.
            if (filled > 0 || changed > 0)
            {
                await _context.SaveChangesAsync();
            }

            result.Message = $"Đã điền {filled} dấu vân tay mới, dời mốc nội dung cho {changed} URL.";
            _logger.LogInformation(
                "UrlContentFingerprintJob: quét {Total} URL, điền {Filled} dấu vân tay, dời mốc {Changed} URL.",
                postUrls.Count + productUrls.Count + jobUrls.Count, filled, changed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UrlContentFingerprintJob: lỗi khi tính lại dấu vân tay nội dung.");
            // Rethrowing means the caller sees the failure; the success result is returned only
            // when all passes finish.
            throw;
        }

        return result;
    }

    private void Apply(UrlRecord record, string hash, DateTimeOffset now, ref int filled, ref int changed)
    {
        // Read before Stamp is called, so the check reflects the hash as it was before this run.
        var hadHash = !string.IsNullOrEmpty(record.ContentHash);
        // A true result counts as a changed URL and is logged as a warning. Filled counts only
        // records that had no hash and for which Stamp returned false.
        if (ContentFingerprint.Stamp(record, hash, now))
        {
            changed++;
            _logger.LogWarning(
                "Đường sửa không đóng dấu vân tay: {EntityName} {Slug} — nội dung đã đổi nhưng ContentChangedAt chỉ được dời khi job đêm quét tới.",
                record.EntityName, record.Slug);
            return;
        }

        if (!hadHash)
        {
            filled++;
        }
    }
}
