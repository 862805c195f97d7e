/*
 * Joins the Markdown files of a knowledge directory into one text block for retrieval context. The
 * directory comes from configuration or is found by walking up from the application's base
 * directory. After the first successful read the text is cached on this instance, and
 * BrandRegistryService uploads it to its vector store.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.AI;

    /// <summary>
    /// Đọc toàn bộ dữ liệu Markdown thuật toán từ thư mục Soldevel.Marketing/knowledge để cung cấp ngữ cảnh RAG (Retrieval-Augmented Generation).
    /// </summary>
    public class KnowledgeBaseService : IKnowledgeBaseService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<KnowledgeBaseService> _logger;
        /// <summary>
        /// Stays null until a read completes. An empty string from a directory with no usable .md
        /// files is cached too. The empty string returned for a missing directory or an exception
        /// is not cached, so those cases are retried on the next call.
        /// </summary>
        private string? _cachedKnowledge;

        public KnowledgeBaseService(IConfiguration configuration, ILogger<KnowledgeBaseService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public async Task<string> GetKnowledgeContextAsync()
        {
            if (_cachedKnowledge != null)
            {
                return _cachedKnowledge;
            }

            try
            {
                var path = FindKnowledgeDirectory();
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    _logger.LogWarning("Không tìm thấy thư mục Soldevel.Marketing/knowledge. Trả về ngữ cảnh trống.");
                    return string.Empty;
                }

                _logger.LogInformation("Đang đọc RAG Knowledge Base từ: {Path}", path);

                var sb = new StringWriter();
                // Reads only the top-level *.md files, sorted by path with the default string
                // comparer so the document order is stable. Each file is written as a "---
                // DOCUMENT: name ---" header, then its text, then a blank line.
                var files = Directory.GetFiles(path, "*.md").OrderBy(f => f);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    // Bỏ qua file readme nội bộ
                    if (fileName.Equals("README.md", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var content = await File.ReadAllTextAsync(file);
                    sb.WriteLine($"--- DOCUMENT: {fileName} ---");
                    sb.WriteLine(content);
                    sb.WriteLine();
                }

                _cachedKnowledge = sb.ToString();
                return _cachedKnowledge;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi đọc Knowledge Base");
                return string.Empty;
            }
        }

        /// <summary>
        /// The AI:KnowledgePath setting wins if it names an existing directory. Otherwise each
        /// ancestor of the base directory is tried, looking for Soldevel.Marketing/knowledge under
        /// that ancestor and then under its parent. From /app/src/Api/bin, for example, it checks
        /// /app/src/Api/bin/… and /app/src/Api/… before climbing to /app/src/Api. It returns null
        /// once the root has been passed.
        /// </summary>
        private string? FindKnowledgeDirectory()
        {
            // 1. Kiểm tra cấu hình
            var configPath = _configuration["AI:KnowledgePath"];
            if (!string.IsNullOrEmpty(configPath) && Directory.Exists(configPath))
            {
                return configPath;
            }

            // 2. Tìm ngược lên từ thư mục chạy (thường là bin/Debug/net9.0)
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null)
            {
                // Kiểm tra lui lên thư mục solution
                var target = Path.Combine(dir.FullName, "Soldevel.Marketing", "knowledge");
                if (Directory.Exists(target))
                {
                    return target;
                }

                // Trường hợp chạy trực tiếp từ thư mục Backend.API
                var parentTarget = Path.Combine(dir.FullName, "..", "Soldevel.Marketing", "knowledge");
                var fullParentTarget = Path.GetFullPath(parentTarget);
                if (Directory.Exists(fullParentTarget))
                {
                    return fullParentTarget;
                }

                dir = dir.Parent;
            }

            return null;
        }
    }
