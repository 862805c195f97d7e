/*
 * Collects validation errors and warnings as issue records and turns them into a uniform service
 * result. Validators add issues to a ContentStoreValidationResult, and results from several checks
 * can be merged into one. FromValidation then converts it into a failed ContentStoreResult whose
 * error code and message come from the issues, with warnings flattened to strings through
 * ToString.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Một vi phạm / cảnh báo trả về cho admin hoặc pipeline.
    /// Gồm rule, field, position, excerpt và message để UI highlight đúng đoạn lỗi.
    /// </summary>
    public class ContentStoreIssue
    {
        /// <summary>Mã lỗi máy đọc.</summary>
        public string Code { get; set; }

        /// <summary>Tên rule vi phạm.</summary>
        public string Rule { get; set; }

        /// <summary>Field path, vd: <c>body.blocks[3]</c>.</summary>
        public string Field { get; set; }

        /// <summary>Chi tiết vị trí trong chuỗi (vd: "line 12").</summary>
        public string Position { get; set; }

        /// <summary>Đoạn text trích ngắn để UI highlight.</summary>
        public string Excerpt { get; set; }

        public string Message { get; set; }

        public override string ToString()
        {
            var where = string.IsNullOrEmpty(Position) ? Field : $"{Field} ({Position})";
            return $"[{Rule ?? Code}] {where}: {Message}";
        }
    }

    public class ContentStoreValidationResult
    {
        public List<ContentStoreIssue> Errors { get; } = new List<ContentStoreIssue>();
        public List<ContentStoreIssue> Warnings { get; } = new List<ContentStoreIssue>();

        /// <summary>
        /// Only errors decide validity; warnings never make the result invalid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        public ContentStoreIssue AddError(string code, string rule, string field,
            string message, string position = null, string excerpt = null)
        {
            var issue = new ContentStoreIssue
            {
                Code = code,
                Rule = rule,
                Field = field,
                Message = message,
                Position = position,
                Excerpt = excerpt,
            };
            Errors.Add(issue);
            return issue;
        }

        /// <summary>
        /// Warnings carry no code, so Rule is the only label ToString can show for them.
        /// </summary>
        public ContentStoreIssue AddWarning(string rule, string field, string message,
            string position = null, string excerpt = null)
        {
            var issue = new ContentStoreIssue
            {
                Code = null,
                Rule = rule,
                Field = field,
                Message = message,
                Position = position,
                Excerpt = excerpt,
            };
            Warnings.Add(issue);
            return issue;
        }

        /// <summary>
        /// Appends the other result's issues in order without removing duplicates; a null argument
        /// is ignored.
        /// </summary>
        public void Merge(ContentStoreValidationResult other)
        {
            if (other == null) return;
            Errors.AddRange(other.Errors);
            Warnings.AddRange(other.Warnings);
        }
    }

    /// <summary>
    /// Kết quả wrapper cho các service ContentStore.
    /// </summary>
    public class ContentStoreResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }

        /// <summary>Mã lỗi máy đọc, mặc định VALIDATION_ERROR khi từ validation.</summary>
        public string ErrorCode { get; set; }

        public string Message { get; set; }
        public List<ContentStoreIssue> Errors { get; set; } = new List<ContentStoreIssue>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>Phần bổ sung kèm lỗi/cảnh báo.</summary>
        public Dictionary<string, object> Extra { get; set; } = new Dictionary<string, object>();

        public static ContentStoreResult<T> Ok(T data, IEnumerable<string> warnings = null, string message = null)
        {
            // Message is never null here, and an omitted warnings list leaves Warnings empty
            // rather than null.
            var r = new ContentStoreResult<T> { Success = true, Data = data, Message = message ?? string.Empty };
            if (warnings != null) r.Warnings.AddRange(warnings);
            return r;
        }

        public static ContentStoreResult<T> Fail(string errorCode, string message,
            IEnumerable<ContentStoreIssue> errors = null, Dictionary<string, object> extra = null)
        {
            var r = new ContentStoreResult<T> { Success = false, ErrorCode = errorCode, Message = message ?? string.Empty };
            if (errors != null) r.Errors.AddRange(errors);
            // Entries are copied into Extra rather than keeping the caller's dictionary.
            if (extra != null) foreach (var kv in extra) r.Extra[kv.Key] = kv.Value;
            return r;
        }

        public static ContentStoreResult<T> FromValidation(ContentStoreValidationResult validation,
            string errorCode = null, string message = null)
        {
            // The code is the explicit argument, else the first non-empty Code among errors in
            // list order, else VALIDATION_ERROR; warnings never supply it.
            var code = errorCode
                ?? validation.Errors.Select(e => e.Code).FirstOrDefault(c => !string.IsNullOrEmpty(c))
                ?? "VALIDATION_ERROR";
            // Example: one error gives its own message; three errors give "3 vi phạm — xem
            // Errors"; zero errors also take the count form.
            var msg = message
                ?? (validation.Errors.Count == 1 ? validation.Errors[0].Message
                    : $"{validation.Errors.Count} vi phạm — xem Errors");
            // The result is a failure whatever IsValid says, and it holds the same issue objects
            // as the validation's Errors list, not copies.
            var r = Fail(code, msg, validation.Errors);
            // Warnings pass through ContentStoreIssue.ToString, so their Field and Position reach
            // callers only as text and Excerpt is dropped.
            r.Warnings.AddRange(validation.Warnings.Select(w => w.ToString()));
            return r;
        }
    }
}
