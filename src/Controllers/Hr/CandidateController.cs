/*
 * Exposes candidate endpoints for search, delete, review read and update, create and update from
 * form data, lookup by id and CV download, each behind its own role. Create and Update validate
 * model state first and return 200 with a Warning result listing every error message; otherwise
 * they stamp the caller as audit user and copy the service's status and message into a UserResult
 * envelope. DownloadCv resolves the stored relative CV path under a wwwroot folder in the current
 * working directory, reads the whole file into memory and serves it with a content type chosen by
 * GetContentType from the stored file type.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CandidateController : ControllerBase
    {
        /// <summary>
        /// Service that owns all candidate storage, including the CV path, file name and type used
        /// by DownloadCv.
        /// </summary>
        private readonly ICandidateService _candidateService;
        public CandidateController(ICandidateService candidateService)
            
        {
            _candidateService = candidateService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Candidate.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // The service result is returned as is, with no status mapping.
            var result = await _candidateService.Search(param);

            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Candidate.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // Deletion outcome is always sent as 200; the body carries success or failure.
            var result = await _candidateService.Delete(id);

            return Ok(result);
        }

        [HttpGet("GetReviewModel")]
        [Authorize(Roles = "Candidate.GetReviewModel")]
        public async Task<IActionResult> GetReviewModel(int id)
        {
            // Returns the review model as the service builds it, with no null check here.
            var result = await _candidateService.GetReviewModelById(id);

            return Ok(result);
        }

        [HttpPut("UpdateReview")]
        [Authorize(Roles = "Candidate.UpdateReview")]
        public async Task<IActionResult> UpdateReview([FromBody] CandidateReviewModel model)
        {
            // No model validation or audit stamping happens for reviews; the model is forwarded as
            // sent.
            var result = await _candidateService.UpdateReview(model);

            return Ok(result);
        }

        [HttpPost("Create")]    
        [Authorize(Roles = "Candidate.Create")]
        public async Task<IActionResult> Create([FromForm] CandidateModel model)
        {
            // UserResult serves only as a response envelope; just Result, Message and ErrorList
            // are filled.
            var result = new UserResult();

            if (!ModelState.IsValid)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Thông tin ứng viên chưa hợp lệ";

                // Collects every error of every invalid entry, so a field failing two rules
                // contributes two messages to ErrorList.
                var modelErrors = ModelState.Values.Where(v => v.ValidationState == ModelValidationState.Invalid).ToList();
                foreach (var value in modelErrors)
                {
                    var errors = value.Errors;
                    foreach (var err in errors)
                    {
                        result.ErrorList.Add(err.ErrorMessage);
                    }
                }

                // Validation failure is returned with 200 and a Warning result, so callers must
                // check Result rather than the status code.
                return Ok(result);
            }

            // lấy người tạo
            var currentUser = UserHelper.GetCurrentUser(User);
            // Only a null user is rejected here, unlike the attendance actions, which also reject
            // a non-positive id or empty name.
            if(currentUser == null)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }
            
            // gán thông tin người tạo & cập nhật mới nhất
            model.CreatedBy = model.UpdatedBy = currentUser.UserId;
            // On creation the creator and last updater are the same caller, set through chained
            // assignment.
            model.CreatedByUserName = model.UpdatedByUserName = currentUser.UserName;

            // Only the service's Result and Message are passed on; any other data it returns is
            // dropped.
            var saveResult = await _candidateService.Create(model);
            result.Result = saveResult.Result;
            result.Message = saveResult.Message;
            return Ok(result);
            
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Candidate.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // A missing candidate is returned as the service gives it, without a 404.
            var result = await _candidateService.GetById(id);
            return Ok(result);
        }

        [HttpPut("Update")]
        [Authorize(Roles = "Candidate.Update")]
        public async Task<IActionResult> Update([FromForm] CandidateModel model)
        {
            // Same envelope and validation flow as Create.
            var result = new UserResult();

            if (!ModelState.IsValid)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Thông tin ứng viên chưa hợp lệ";

                var modelErrors = ModelState.Values.Where(v => v.ValidationState == ModelValidationState.Invalid).ToList();
                foreach (var value in modelErrors)
                {
                    var errors = value.Errors;
                    foreach (var err in errors)
                    {
                        result.ErrorList.Add(err.ErrorMessage);
                    }
                }

                return Ok(result);
            }

            // lấy người cập nhật
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Lada.Framework.DTO.Result.Warning;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // gán thông tin người cập nhật mới nhất
            model.UpdatedBy = currentUser.UserId;
            // Only the updater fields are stamped; the created fields keep whatever the form sent,
            // and the service decides how to use them.
            model.UpdatedByUserName = currentUser.UserName;

            // Status and message are copied from the service result exactly as in Create.
            var saveResult = await _candidateService.Update(model);
            result.Result = saveResult.Result;
            result.Message = saveResult.Message;
            return Ok(result);
        }

        [HttpGet("DownloadCv")]
        [Authorize(Roles = "Candidate.DownloadCv")]
        public async Task<IActionResult> DownloadCv(int id)
        {
            try
            {
                // Lấy thông tin ứng viên
                var candidate = await _candidateService.GetById(id);
                
                // The service may return null or an empty object with a non-positive Id; both
                // count as not found.
                if (candidate == null || candidate.Id <= 0)
                {
                    return NotFound("Không tìm thấy ứng viên");
                }

                if (string.IsNullOrEmpty(candidate.CvFilePath))
                {
                    return NotFound("Ứng viên chưa có CV");
                }

                // Đường dẫn file
                var wwwRootPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
                // CvFilePath is treated as relative to a wwwroot folder under the process working
                // directory, not to the host environment's WebRootPath.
                var filePath = Path.Combine(wwwRootPath, candidate.CvFilePath);

                // Kiểm tra file tồn tại
                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound("File CV không tồn tại");
                }

                // Đọc file
                var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                // The download name is the stored file name, and the content type comes from the
                // stored extension rather than from the path on disk.
                var fileName = candidate.CvFileName;
                var contentType = GetContentType(candidate.CvFileType);

                // The file is held fully in memory before it is sent.
                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed read, becomes a 500 carrying the exception
                // message.
                return StatusCode(500, "Lỗi tải CV: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the extension with its leading dot, ignoring case: ".PDF" gives application/pdf,
        /// while "pdf" without a dot falls through to application/octet-stream; a null value
        /// throws, which DownloadCv turns into a 500.
        /// </summary>
        private static string GetContentType(string fileExtension)
        {
            return fileExtension.ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".jpg" => "image/jpeg",
                ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/octet-stream"
            };
        }
    }
}
