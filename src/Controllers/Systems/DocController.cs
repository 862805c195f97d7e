/*
 * Lists and serves the Markdown documents kept in a Docs folder under the process's current
 * directory. GetApiDocs walks the folder recursively and returns one ApiDocItem per .md file,
 * sorted by module then name. GetDocDetail takes a RelativePath from that list and returns the
 * file's text. Both catch every exception and answer 500 with its message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DocController : ControllerBase
    {
        private readonly string _docsPath;

        public DocController()
        {
            // The path comes from the current working directory, so the folder found depends on
            // where the process was started.
            _docsPath = Path.Combine(Directory.GetCurrentDirectory(), "Docs");
        }

        [HttpGet("GetApiDocs")]
        public IActionResult GetApiDocs()
        {
            try
            {
                if (!Directory.Exists(_docsPath))
                {
                    return NotFound("Thư mục Docs không tồn tại");
                }

                var files = Directory.GetFiles(_docsPath, "*.md", SearchOption.AllDirectories);
                var docs = new List<ApiDocItem>();

                foreach (var file in files)
                {
                    // Backslashes become forward slashes so the path handed back to GetDocDetail
                    // has one form on every OS.
                    var relativePath = Path.GetRelativePath(_docsPath, file).Replace("\\", "/");
                    var fileName = Path.GetFileName(file);
                    var directoryName = Path.GetDirectoryName(file);
                    var parentFolder = Path.GetFileName(directoryName);

                    // A README.md is skipped only when its immediate folder is named Docs; READMEs
                    // in other subfolders are listed.
                    if (!fileName.Equals("README.md", StringComparison.OrdinalIgnoreCase) || !parentFolder.Equals("Docs", StringComparison.OrdinalIgnoreCase))
                    {
                        // Name drops every "API_" and ".md", so "API_Users.md" becomes "Users".
                        // Module is the immediate folder name, which is "Docs" for files at the
                        // root.
                        docs.Add(new ApiDocItem
                        {
                            Name = fileName.Replace("API_", "").Replace(".md", ""),
                            FileName = fileName,
                            RelativePath = relativePath,
                            Module = parentFolder ?? "General"
                        });
                    }
                }

                return Ok(docs.OrderBy(x => x.Module).ThenBy(x => x.Name).ToList());
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpGet("GetDocDetail")]
        public async Task<IActionResult> GetDocDetail([FromQuery] string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return BadRequest("Đường dẫn file không hợp lệ");
                }

                // The "../" and "..\\" sequences are removed before combining, and the resolved
                // result is still checked below.
                var safePath = path.Replace("../", "").Replace("..\\", "");
                var fullPath = Path.GetFullPath(Path.Combine(_docsPath, safePath));

                // The resolved path must start with the Docs root plus a separator, compared
                // without case, or the request gets 400. An absolute input path fails here because
                // Path.Combine returns it in place of the root.
                if (!fullPath.StartsWith(Path.GetFullPath(_docsPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("Yêu cầu không hợp lệ");
                }

                if (!System.IO.File.Exists(fullPath))
                {
                    return NotFound("Không tìm thấy tài liệu API");
                }

                var content = await System.IO.File.ReadAllTextAsync(fullPath);
                return Ok(new { content = content });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each instance is one entry returned by GetApiDocs; every property defaults to an empty
    /// string rather than null.
    /// </summary>
    public class ApiDocItem
    {
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string Module { get; set; } = "";
    }
}
