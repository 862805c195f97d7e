/*
 * Provides SuperAdmin-only endpoints that fill in the OgImage field for posts, products and job
 * posts whose thumbnail is a .webp file. Each migrate action queries its repository for rows with
 * such a thumbnail and an empty OgImage. For each row it maps the thumbnail URL to a file on disk
 * through UrlToSystemPath, asks IImageService to generate an OG image from that file, and saves
 * the returned value into OgImage. Rows are handled one at a time and updated one by one, and each
 * row yields a MigrationResultItem that is summed up in a MigrationResult. Updated rows no longer
 * match the query, so a rerun picks up only rows that failed before.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Controllers.Medias
{
    /// <summary>
    /// Controller để migrate og-preview images cho các posts/products/jobposts cũ
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "SuperAdmin")]
    public class OgImageMigrationController : ControllerBase
    {
        /// <summary>
        /// One repository for each entity type that is migrated; each is queried and updated only
        /// by its own migrate action.
        /// </summary>
        private readonly IRepository<Post> _postRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Hr.JobPost> _jobPostRepository;
        /// <summary>
        /// Generates the OG image from a local .webp file path.
        /// </summary>
        private readonly IImageService _imageService;
        /// <summary>
        /// Media.Domain and Media.RootPath are read from here first; _settings supplies each value
        /// only when this service returns null.
        /// </summary>
        private readonly IAppConfigService _appConfigService;
        private readonly MediaProcessingSettings _settings;

        public OgImageMigrationController(
            IRepository<Post> postRepository,
            IRepository<Product> productRepository,
            IRepository<Lada.Framework.Data.Domains.Hr.JobPost> jobPostRepository,
            IImageService imageService,
            IAppConfigService appConfigService,
            IOptions<MediaProcessingSettings> settings)
        {
            _postRepository = postRepository;
            _productRepository = productRepository;
            _jobPostRepository = jobPostRepository;
            _imageService = imageService;
            _appConfigService = appConfigService;
            // Read once, when the controller is built. An empty string from the config service is
            // not replaced by these values.
            _settings = settings.Value;
        }

        /// <summary>
        /// Migrate OG images cho tất cả Posts có thumbnail .webp nhưng chưa có OgImage
        /// </summary>
        [HttpPost("migrate-posts")]
        public async Task<IActionResult> MigratePosts()
        {
            // Selects rows whose Thumbnail ends in ".webp" and whose OgImage is null or empty. The
            // whole set is loaded into memory before any image work begins.
            var posts = await _postRepository.Query()
                .Where(p => !string.IsNullOrEmpty(p.Thumbnail) 
                    && p.Thumbnail.EndsWith(".webp")
                    && (p.OgImage == null || p.OgImage == ""))
                .ToListAsync();

            var results = new List<MigrationResultItem>();

            foreach (var post in posts)
            {
                // Rows run one after another. ProcessThumbnail catches its own errors, but an
                // exception from UpdateAsync is not caught here: it ends the loop and leaves the
                // earlier rows already updated.
                var result = await ProcessThumbnail(post.Thumbnail, post.Id, "Post");
                
                // Only a non-empty generated value is written. Failed rows keep an empty OgImage
                // and are selected again on the next run.
                if (!string.IsNullOrEmpty(result.OgImageUrl))
                {
                    post.OgImage = result.OgImageUrl;
                    await _postRepository.UpdateAsync(post);
                }
                
                results.Add(result);
            }

            // TotalFound equals Items.Count because each row adds exactly one item, and
            // TotalSuccess plus TotalFailed equals TotalFound.
            return Ok(new MigrationResult
            {
                EntityType = "Post",
                TotalFound = posts.Count,
                TotalSuccess = results.Count(r => r.Success),
                TotalFailed = results.Count(r => !r.Success),
                Items = results
            });
        }

        /// <summary>
        /// Migrate OG images cho tất cả Products có thumbnail .webp nhưng chưa có OgImage
        /// </summary>
        [HttpPost("migrate-products")]
        public async Task<IActionResult> MigrateProducts()
        {
            // Same selection rule and per-row handling as MigratePosts, applied to products.
            var products = await _productRepository.Query()
                .Where(p => !string.IsNullOrEmpty(p.Thumbnail) 
                    && p.Thumbnail.EndsWith(".webp")
                    && (p.OgImage == null || p.OgImage == ""))
                .ToListAsync();

            var results = new List<MigrationResultItem>();

            foreach (var product in products)
            {
                var result = await ProcessThumbnail(product.Thumbnail, product.Id, "Product");
                
                if (!string.IsNullOrEmpty(result.OgImageUrl))
                {
                    product.OgImage = result.OgImageUrl;
                    await _productRepository.UpdateAsync(product);
                }
                
                results.Add(result);
            }

            return Ok(new MigrationResult
            {
                EntityType = "Product",
                TotalFound = products.Count,
                TotalSuccess = results.Count(r => r.Success),
                TotalFailed = results.Count(r => !r.Success),
                Items = results
            });
        }

        /// <summary>
        /// Migrate OG images cho tất cả JobPosts có thumbnail .webp nhưng chưa có OgImage
        /// </summary>
        [HttpPost("migrate-jobposts")]
        public async Task<IActionResult> MigrateJobPosts()
        {
            // Same selection rule and per-row handling as MigratePosts, applied to job posts.
            var jobPosts = await _jobPostRepository.Query()
                .Where(p => !string.IsNullOrEmpty(p.Thumbnail) 
                    && p.Thumbnail.EndsWith(".webp")
                    && (p.OgImage == null || p.OgImage == ""))
                .ToListAsync();

            var results = new List<MigrationResultItem>();

            foreach (var jobPost in jobPosts)
            {
                var result = await ProcessThumbnail(jobPost.Thumbnail, jobPost.Id, "JobPost");
                
                if (!string.IsNullOrEmpty(result.OgImageUrl))
                {
                    jobPost.OgImage = result.OgImageUrl;
                    await _jobPostRepository.UpdateAsync(jobPost);
                }
                
                results.Add(result);
            }

            return Ok(new MigrationResult
            {
                EntityType = "JobPost",
                TotalFound = jobPosts.Count,
                TotalSuccess = results.Count(r => r.Success),
                TotalFailed = results.Count(r => !r.Success),
                Items = results
            });
        }

        /// <summary>
        /// Migrate tất cả: Posts, Products, JobPosts
        /// </summary>
        [HttpPost("migrate-all")]
        public async Task<IActionResult> MigrateAll()
        {
            // Runs the three migrations in order within this one request. Each returns Ok, so the
            // casts give non-null results. An exception in one stops the ones after it, while rows
            // already saved stay changed.
            var postResult = await MigratePosts() as OkObjectResult;
            var productResult = await MigrateProducts() as OkObjectResult;
            var jobPostResult = await MigrateJobPosts() as OkObjectResult;

            // Puts the three MigrationResult bodies under Posts, Products and JobPosts.
            return Ok(new
            {
                Posts = postResult?.Value,
                Products = productResult?.Value,
                JobPosts = jobPostResult?.Value
            });
        }

        /// <summary>
        /// Generate OG image từ thumbnail URL
        /// </summary>
        private async Task<MigrationResultItem> ProcessThumbnail(string thumbnailUrl, int entityId, string entityType)
        {
            // Success starts false and OgImageUrl starts empty; only the generation branch below
            // sets them.
            var result = new MigrationResultItem
            {
                EntityId = entityId,
                EntityType = entityType,
                OriginalUrl = thumbnailUrl
            };

            try
            {
                // Convert URL to system path
                var systemPath = await UrlToSystemPath(thumbnailUrl);
                
                // An empty path means the domain or the root could not be resolved. Both that case
                // and a missing file record a "File not found" error without calling the image
                // service.
                if (string.IsNullOrEmpty(systemPath) || !System.IO.File.Exists(systemPath))
                {
                    result.Error = $"File not found: {systemPath ?? "null"}";
                    return result;
                }

                // Generate OG image
                var ogImagePath = await _imageService.GenerateOgImageFromWebpAsync(systemPath);

                // The returned string is stored unchanged as OgImageUrl and later as the entity's
                // OgImage.
                if (!string.IsNullOrEmpty(ogImagePath))
                {
                    result.OgImageUrl = ogImagePath;
                    result.Success = true;
                }
                else
                {
                    result.Error = "GenerateOgImageFromWebpAsync returned empty";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from path mapping or from generation are recorded on the item, so one
                // bad thumbnail does not stop the batch.
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Convert URL to system path
        /// </summary>
        private async Task<string> UrlToSystemPath(string url)
        {
            // Both settings are fetched on every call, so migrating N rows makes 2N config
            // lookups; for example, 10 rows make 20.
            var domain = await _appConfigService.GetConfigValueAsync("Media.Domain");
            var domainValue = domain ?? _settings.Domain;
            
            var rootPath = await _appConfigService.GetConfigValueAsync("Media.RootPath");
            var rootPathValue = rootPath ?? _settings.RootPath;

            // If either value is still null or empty, the method returns string.Empty, which
            // ProcessThumbnail treats as a missing file.
            if (string.IsNullOrEmpty(domainValue) || string.IsNullOrEmpty(rootPathValue))
            {
                return string.Empty;
            }

            var domainEnd = domainValue.TrimEnd('/');
            var relativePath = url;

            // A trailing slash on the domain is trimmed first, and the prefix match ignores case.
            // A URL made of the domain followed by "/a/b.webp" therefore gives the relative path
            // "a/b.webp".
            if (url.StartsWith(domainEnd, StringComparison.OrdinalIgnoreCase))
            {
                relativePath = url.Substring(domainEnd.Length).TrimStart('/');
            }
            else if (url.StartsWith("/"))
            {
                // A root-relative URL such as "/a/b.webp" also becomes "a/b.webp". Any other URL,
                // including one on a different host, is used unchanged as the relative part.
                relativePath = url.TrimStart('/');
            }

            // Forward slashes are turned into the host's directory separator, so with root
            // "D:\media\" the example above yields "D:\media\a\b.webp" on Windows and with
            // "/data/media" it yields "/data/media/a/b.webp" on Linux.
            relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
            // Only trailing backslashes are trimmed from the root; Path.Combine adds a separator
            // when the root does not end with one.
            return Path.Combine(rootPathValue.TrimEnd('\\'), relativePath);
        }
    }

    /// <summary>
    /// Summary that each migrate action returns for one entity type.
    /// </summary>
    public class MigrationResult
    {
        public string EntityType { get; set; } = "";
        public int TotalFound { get; set; }
        public int TotalSuccess { get; set; }
        public int TotalFailed { get; set; }
        public List<MigrationResultItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Outcome for one entity. Error holds the reason when Success is false, and OgImageUrl is
    /// non-empty only when Success is true.
    /// </summary>
    public class MigrationResultItem
    {
        public int EntityId { get; set; }
        public string EntityType { get; set; } = "";
        public string OriginalUrl { get; set; } = "";
        public string OgImageUrl { get; set; } = "";
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
}
