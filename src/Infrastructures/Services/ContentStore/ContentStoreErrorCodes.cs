/*
 * Defines the standard error codes for the content store and maps each code to an HTTP status,
 * which lets callers translate a failed result into a response. It also holds two size limits:
 * body length in characters and payload size in bytes.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>Mã lỗi chuẩn của content-store và mã HTTP tương ứng.</summary>
    public static class ContentStoreErrorCodes
    {
        public const string TopicNotFound = "TOPIC_NOT_FOUND";
        public const string TopicNotQueued = "TOPIC_NOT_QUEUED";
        public const string AlreadyExists = "ALREADY_EXISTS";
        public const string SlugTaken = "SLUG_TAKEN";
        public const string ContentGateFailed = "CONTENT_GATE_FAILED";
        public const string VersionConflict = "VERSION_CONFLICT";
        public const string InvalidTransition = "INVALID_TRANSITION";
        public const string PublishPreconditionFailed = "PUBLISH_PRECONDITION_FAILED";
        public const string PayloadTooLarge = "PAYLOAD_TOO_LARGE";
        public const string ScoreInconsistent = "SCORE_INCONSISTENT";
        public const string ImageSpecInvalid = "IMAGE_SPEC_INVALID";
        public const string ValidationError = "VALIDATION_ERROR";
        public const string ArticleNotFound = "ARTICLE_NOT_FOUND";
        public const string TokenNotFound = "TOKEN_NOT_FOUND";
        public const string ImageNotFound = "IMAGE_NOT_FOUND";
        public const string PostNotFound = "POST_NOT_FOUND";
        public const string PublishDisabled = "PUBLISH_DISABLED";
        public const string CategoryNotResolved = "CATEGORY_NOT_RESOLVED";
        public const string Forbidden = "FORBIDDEN";

        /// <summary>
        /// 204,800 characters is 200 × 1024.
        /// </summary>
        public const int BodyMarkdownMaxChars = 204_800;
        /// <summary>
        /// 524,288 bytes, which is 512 KiB.
        /// </summary>
        public const int PayloadMaxBytes = 512 * 1024;

        /// <summary>
        /// Matching is exact and case-sensitive, so "SLUG_TAKEN" maps to 409 while "slug_taken"
        /// falls to the default of 400. A null or unknown code also maps to 400, the same status as
        /// ValidationError. CategoryNotResolved shares 422 with the gate and transition failures.
        /// </summary>
        public static int ToHttpStatus(string code) => code switch
        {
            TopicNotFound or TokenNotFound or ImageNotFound or ArticleNotFound or PostNotFound => 404,
            AlreadyExists or TopicNotQueued or VersionConflict or SlugTaken => 409,
            ContentGateFailed or InvalidTransition or ScoreInconsistent or ImageSpecInvalid or PublishPreconditionFailed => 422,
            PayloadTooLarge => 413,
            Forbidden => 403,
            PublishDisabled => 503,
            CategoryNotResolved => 422,
            ValidationError => 400,
            _ => 400
        };
    }
}
