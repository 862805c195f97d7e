/*
 * Checks the JSON payload of each content block against per-type shape rules and returns the first
 * problem as a message string, or null when the block is acceptable. ValidateAll runs Validate on
 * every block in order and then hands the list of block types to the host's composition check.
 * Validate applies checks common to every type, parses the JSON and dispatches to one per-type
 * method. The per-type methods chain small Check/Require helpers with ?? so the first non-null
 * message wins. Normalize rewrites stored video payloads, and CollectFileRefs re-reads file
 * references from saved payloads without validating them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Kiểm tra JSON của khối nội dung trước khi lưu.
    ///
    /// Chỉ kiểm HÌNH DẠNG, không sửa dữ liệu: khối gửi sai thì trả lỗi để admin sửa lại.
    /// Ngoại lệ duy nhất là Normalize cho khối video.
    /// </summary>
    public static class ProductBlockPayloadValidator
    {
/// <summary>
/// Kiểm cả trang một lượt: từng khối, rồi tổ hợp các loại khối. Trả null nếu hợp lệ, ngược lại là
/// "Khối nội dung thứ {n}: ...".
///
/// blocks null thì không kiểm tra gì.
/// </summary>
/// <param name="routeRefs">tùy chọn — xem Validate.</param>
        public static string ValidateAll(
            IReadOnlyList<ProductBlockModel> blocks,
            BlockValidationContext context,
            List<(int Index, ProductBlockRouteRef Ref)> routeRefs = null,
            List<(int Index, ProductBlockFileRef File)> fileRefs = null)
        {
// A null list has nothing to check, and it returns before the host's composition check is reached.
if (blocks == null)
{
return null;
}

// Stops at the first failing block, so later blocks are never checked. Entries already added to
// the caller's routeRefs or fileRefs for earlier blocks stay in those lists.
for (var i = 0; i < blocks.Count; i++)
{
var block = blocks[i];
if (block == null)
{
return $"Khối nội dung thứ {i + 1}: trống";
}

// A fresh list for each block means file references from a block are passed on only after that
// block has fully passed Validate.
var childFileRefs = new List<ProductBlockFileRef>();
var error = Validate(block.BlockType, block.Title, block.Payload, context, out var routeRef, childFileRefs);
if (error != null)
{
return $"Khối nội dung thứ {i + 1}: {error}";
}

if (routeRef != null)
{
// The recorded index is zero-based, while error messages use i + 1.
routeRefs?.Add((i, routeRef));
}

// Each file reference is tagged with the index of its block, so the caller can tell which block
// points to which file.
fileRefs?.AddRange(childFileRefs.Select(fileRef => (i, fileRef)));
}

// Runs only when every block passed on its own, so no block here is null. context is dereferenced
// here even for an empty list, so it must not be null.
return context.Host.ValidateComposition(blocks.Select(b => b.BlockType));
        }

        /// <summary>
        /// Chuẩn hoá payload của khối video về dạng lưu: bỏ các trường url/provider/videoId/hash cũ;
        /// với video nhúng hợp lệ thì ghi lại provider/videoId/hash đã bóc từ link và bỏ fileId.
        ///
        /// Payload không phải JSON hoặc video nhúng không hợp lệ được giữ nguyên để Validate báo lỗi.
        ///
        /// Đọc với DateParseHandling.None để chuỗi ngày trong payload giữ nguyên khi ghi lại.
        /// </summary>
        public static string Normalize(ProductBlockType blockType, string payload)
        {
            // Other block types and blank payloads pass through untouched.
            if (blockType != ProductBlockType.Video || string.IsNullOrWhiteSpace(payload))
            {
                return payload;
            }

            JObject obj;
            try
            {
                // A JsonTextReader is built by hand instead of calling JObject.Parse so that
                // DateParseHandling.None can be set.
                using var reader = new JsonTextReader(new System.IO.StringReader(payload))
                    { DateParseHandling = DateParseHandling.None };
                obj = JObject.Load(reader);
            }
            catch (JsonReaderException)
            {
                return payload; // Validate sẽ trả lỗi
            }

            // ReadOptionalString trims, so a source of " embed " is treated the same as "embed".
            var source = ReadOptionalString(obj, "source");
            var embed = source == "embed" ? ReadEmbed(obj) : null;

            // An embed that ReadEmbed cannot classify is returned unchanged rather than stripped,
            // so Validate still sees the link the admin sent.
            if (source == "embed" && embed == null)
            {
                return payload; // Validate sẽ trả lỗi
            }

            // Bỏ các trường nhúng cũ rồi ghi lại dạng chuẩn.
            foreach (var field in new[] { "url", "provider", "videoId", "hash" })
            {
                // For "file" or any other source, the embed fields are removed and fileId is kept.
                // For a valid embed they are written back below from the parsed result.
                obj.Remove(field);
            }

            if (embed != null)
            {
                // For example, {"source":"embed","url":<link>,"fileId":5} loses both url and
                // fileId and gains provider and videoId, plus hash when the link carries one.
                obj.Remove("fileId"); // video nhúng không trỏ tệp
                obj["provider"] = embed.Provider;
                obj["videoId"] = embed.VideoId;
                if (embed.Hash != null)
                {
                    obj["hash"] = embed.Hash;
                }
            }

            // The result is written as compact JSON, so whitespace and layout in the input are not
            // kept.
            return obj.ToString(Formatting.None);
        }

        /// <summary>
        /// Kiểm một khối. Trả null nếu hợp lệ, ngược lại là thông báo lỗi.
        /// Bảng giá chế độ 'route' trả tuyến tham chiếu qua routeRef; khối video/tài liệu
        /// thêm tệp tham chiếu vào fileRefs.
        /// </summary>
        public static string Validate(
            ProductBlockType blockType,
            string title,
            string payload,
            BlockValidationContext context,
            out ProductBlockRouteRef routeRef,
            List<ProductBlockFileRef> fileRefs = null)
        {
            // Cleared first so that every early return leaves the out value null. Only the
            // PriceTable branch can set it.
            routeRef = null;
            // Catches integer values cast into the enum that have no named member.
            if (!Enum.IsDefined(typeof(ProductBlockType), blockType))
            {
                return $"loại khối '{(int)blockType}' không hợp lệ";
            }

            // A defined type can still be rejected by the host that the blocks belong to, which is
            // given through context.
            if (!context.Host.Allows(blockType))
            {
                return "loại khối '" + EnumHelper.GetDescription(blockType) + "' không dùng được ở " + context.Host.Label;
            }

            // Checked before parsing, so every type needs a non-blank payload, even types whose
            // fields are all optional, such as LeadForm.
            if (string.IsNullOrWhiteSpace(payload))
            {
                return "thiếu nội dung (payload)";
            }

            JObject obj;
            try
            {
                // Default parsing is used here because the parsed object is only inspected and
                // never written back.
                obj = JObject.Parse(payload);
            }
            catch (JsonReaderException)
            {
                return "nội dung (payload) không phải JSON hợp lệ";
            }

            switch (blockType)
            {
                case ProductBlockType.Text:
                case ProductBlockType.Html:
                    // Text and Html share the same rule: a non-blank "html" string.
                    return RequireString(obj, "html");
                case ProductBlockType.Image:
                    // The ?? stops at the first message, so the URL format is checked only once
                    // "url" is present and non-blank.
                    return RequireString(obj, "url") ?? CheckImageUrl(obj, "url", "url", context);
                case ProductBlockType.Features:
                    return ValidateFeatures(obj, context);
                case ProductBlockType.Steps:
                    return ValidateSteps(obj);
                case ProductBlockType.PriceTable:
                    return ValidatePriceTable(obj, out routeRef);
                case ProductBlockType.Faq:
                    return RequireObjectArray(obj, "items", "question", "answer");
                case ProductBlockType.Cta:
                    return RequireString(obj, "heading");
                case ProductBlockType.KeyFacts:
                    return ValidateKeyFacts(obj);
                case ProductBlockType.Hero:
                    return ValidateHero(title, obj, context);
                case ProductBlockType.Stats:
                    return ValidateStats(obj, context);
                case ProductBlockType.Gallery:
                    return ValidateGallery(obj, context);
                case ProductBlockType.LeadForm:
                    return ValidateLeadForm(obj);
                case ProductBlockType.Slideshow:
                    return ValidateSlideshow(obj, context);
                case ProductBlockType.Video:
                    return ValidateVideo(obj, context, fileRefs);
                case ProductBlockType.Documents:
                    return ValidateDocuments(obj, fileRefs);
                default:
                    // Reached by a defined enum member that has no case above.
                    return "loại khối chưa được hỗ trợ";
            }
        }

        /// <summary>
        /// The steps array must be non-empty and each step an object with a non-blank title.
        /// Optional resources and duration are capped at 600 and 60 characters, and then ctaLink
        /// and layout are checked.
        /// </summary>
        private static string ValidateSteps(JObject obj)
        {
            var error = RequireObjectArray(obj, "steps", "title");
            if (error != null)
            {
                return error;
            }

            // The casts below cannot fail, because RequireObjectArray has already confirmed the
            // array and every element.
            var steps = (JArray)obj["steps"];
            for (var i = 0; i < steps.Count; i++)
            {
                var step = (JObject)steps[i];
                error = CheckOptionalString(step, "resources", 600, $"steps[{i + 1}].resources")
                        ?? CheckOptionalString(step, "duration", 60, $"steps[{i + 1}].duration");
                if (error != null)
                {
                    return error;
                }
            }

            return CheckLink(obj, "ctaLink", "ctaLink")
                   ?? CheckOneOf(obj, "layout", BlockSchema.StepsLayouts);
        }

        /// <summary>
        /// The slideshow needs between 1 and 40 slides. Each slide needs a non-blank image and alt.
        /// An optional autoplaySec, effect and showCounter are also checked.
        /// </summary>
        private static string ValidateSlideshow(JObject obj, BlockValidationContext context)
        {
            if (!(obj["slides"] is JArray slides) || slides.Count == 0)
            {
                return "thiếu trường 'slides' (mảng, ít nhất 1 ảnh)";
            }

            if (slides.Count > 40)
            {
                return "'slides' tối đa 40 ảnh";
            }

            for (var i = 0; i < slides.Count; i++)
            {
                var path = $"slides[{i + 1}]";
                if (!(slides[i] is JObject slide))
                {
                    return "'" + path + "' phải là object {image, alt}";
                }

                // Presence is checked first, so the error for a missing image is not the format
                // error from CheckImageUrl.
                var error = RequireString(slide, "image") ?? RequireString(slide, "alt");
                if (error != null)
                {
                    return "'" + path + "': " + error;
                }

                // alt is checked again here only for its 300-character limit.
                error = CheckImageUrl(slide, "image", path + ".image", context)
                        ?? CheckOptionalString(slide, "alt", 300, path + ".alt")
                        ?? CheckOptionalString(slide, "title", 300, path + ".title")
                        ?? CheckOptionalString(slide, "caption", 300, path + ".caption");
                if (error != null)
                {
                    return error;
                }
            }

            // ReadInt turns a non-integer, a negative number or a failed conversion into -1, and
            // clamps large values to int.MaxValue. So "5" as a string, 2.5, -3 and 25 all fail the
            // range test below.
            var autoplay = ReadInt(obj, "autoplaySec");
            if (autoplay is int seconds && (seconds < 0 || seconds > 20))
            {
                return "trường 'autoplaySec' là số giây từ 0 đến 20 (0 = không tự chạy)";
            }

            return CheckOneOf(obj, "effect", BlockSchema.SlideshowEffects)
                   ?? CheckOptionalBool(obj, "showCounter");
        }

        /// <summary>
        /// Video nhúng (link YouTube/Vimeo) hoặc video dạng tệp tải lên (fileId).
        /// Video dạng tệp được thêm vào fileRefs.
        /// </summary>
        private static string ValidateVideo(JObject obj, BlockValidationContext context, List<ProductBlockFileRef> fileRefs)
        {
            // A length limit of null means only the type is checked. So a numeric source is
            // rejected here with a type error instead of the source message further down.
            var error =
                CheckOptionalString(obj, "source", null)
                ?? CheckImageUrl(obj, "poster", "poster", context)
                ?? CheckOptionalString(obj, "description", null);
            if (error != null)
            {
                return error;
            }

            var source = ReadOptionalString(obj, "source");

            // source is compared after trimming and is case-sensitive, so "Embed" falls through to
            // the final error.
            if (source == "embed")
            {
                // url is capped at 2048 characters. provider, videoId and hash only need to be
                // strings when present, because a normalized payload carries them in place of url.
                return CheckOptionalString(obj, "url", 2048)
                       ?? CheckOptionalString(obj, "provider", null)
                       ?? CheckOptionalString(obj, "videoId", null)
                       ?? CheckOptionalString(obj, "hash", null)
                       ?? (ReadEmbed(obj) == null
                           ? "video nhúng chỉ nhận link video của youtube.com, youtu.be hoặc vimeo.com (https)"
                           : null);
            }

            if (source == "file")
            {
                // Rejects 0, negatives, floats, strings and values above int.MaxValue.
                var fileId = ReadPositiveInt(obj, "fileId");
                if (fileId == null)
                {
                    return "video dạng tệp cần trường 'fileId' là số nguyên dương";
                }

                fileRefs?.Add(new ProductBlockFileRef
                {
                    FileId = fileId.Value,
                    Kind = FranchisePortalFileKind.Video
                });
                return null;
            }

            // Also covers a missing, blank or non-string source.
            return "trường 'source' phải là 'embed' (video nhúng) hoặc 'file' (tệp tải lên)";
        }

        /// <summary>
        /// Phân loại video nhúng từ các trường url/provider/videoId/hash của payload.
        /// Trả null nếu không nhận ra.
        /// </summary>
        private static BlockVideoEmbed ReadEmbed(JObject obj)
        {
            // All four fields are passed as trimmed strings, with "" for any that are absent or
            // not strings.
            return BlockVideoEmbed.FromPayload(
                ReadOptionalString(obj, "url"),
                ReadOptionalString(obj, "provider"),
                ReadOptionalString(obj, "videoId"),
                ReadOptionalString(obj, "hash"));
        }

        /// <summary>
        /// A documents block needs 1 to 20 items. Each item is an object with a positive fileId
        /// that is unique within the block and a non-blank title. Each item that passes is added to
        /// fileRefs before the next item is checked.
        /// </summary>
        private static string ValidateDocuments(JObject obj, List<ProductBlockFileRef> fileRefs)
        {
            var items = obj["items"] as JArray;
            if (items == null || items.Count == 0)
            {
                return "thiếu trường 'items' (mảng, ít nhất 1 tài liệu)";
            }

            if (items.Count > 20)
            {
                return "'items' tối đa 20 tài liệu";
            }

            // Only tracks ids within this one block, so the same file in two different blocks is
            // not caught here.
            var seen = new HashSet<int>();
            for (var i = 0; i < items.Count; i++)
            {
                var path = $"items[{i + 1}]";
                if (!(items[i] is JObject doc))
                {
                    return "'" + path + "' phải là object {fileId, title}";
                }

                var fileId = ReadPositiveInt(doc, "fileId");
                if (fileId == null)
                {
                    return "'" + path + "' cần trường 'fileId' là số nguyên dương";
                }

                // HashSet.Add returns false for a repeat. For example, items with fileIds 7, 9 and
                // 7 fail at items[3].
                if (!seen.Add(fileId.Value))
                {
                    return $"'{path}': tệp (fileId={fileId}) đã có trong khối này";
                }

                var error = RequireString(doc, "title");
                if (error != null)
                {
                    return "'" + path + "': " + error;
                }

                // title was checked for presence above, so here it is checked only against the
                // 200-character limit after trimming.
                error = CheckOptionalString(doc, "title", 200, path + ".title")
                        ?? CheckOptionalString(doc, "description", 300, path + ".description")
                        ?? CheckOptionalBool(doc, "allowDownload", path + ".allowDownload");
                if (error != null)
                {
                    return error;
                }

                // AllowDownload is true only for a JSON boolean true. An absent value, null or
                // false all give false.
                fileRefs?.Add(new ProductBlockFileRef
                {
                    FileId = fileId.Value,
                    Kind = FranchisePortalFileKind.Document,
                    AllowDownload = doc["allowDownload"]?.Type == JTokenType.Boolean
                                    && (bool)doc["allowDownload"]
                });
            }

            return null;
        }

        /// <summary>
        /// Các tệp mà payload đã lưu trỏ tới (video dạng tệp, tài liệu).
        /// Loại khối khác hoặc payload không phải JSON trả danh sách rỗng.
        /// </summary>
        public static IReadOnlyList<ProductBlockFileRef> CollectFileRefs(ProductBlockType blockType, string payload)
        {
            // Only video and documents blocks can point to files.
            if (!(blockType == ProductBlockType.Video || blockType == ProductBlockType.Documents)
                || string.IsNullOrWhiteSpace(payload))
            {
                return Array.Empty<ProductBlockFileRef>();
            }

            JObject obj;
            try
            {
                // Default parsing, with no validation. This reads payloads as they were stored.
                obj = JObject.Parse(payload);
            }
            catch (JsonReaderException)
            {
                return Array.Empty<ProductBlockFileRef>();
            }

            var refs = new List<ProductBlockFileRef>();
            if (blockType == ProductBlockType.Video)
            {
                // Uses the same trimmed "file" test and positive-id rule as ValidateVideo, so a
                // payload that passed validation yields the same reference here.
                if (ReadOptionalString(obj, "source") == "file" && ReadPositiveInt(obj, "fileId") is int fileId)
                {
                    refs.Add(new ProductBlockFileRef { FileId = fileId, Kind = FranchisePortalFileKind.Video });
                }
            }
            else
            {
                // A missing or non-array items field yields an empty list.
                if (!(obj["items"] is JArray items))
                {
                    return refs;
                }

                // Unlike ValidateDocuments, this skips bad items instead of failing and does not
                // remove duplicate fileIds.
                foreach (var doc in items.OfType<JObject>())
                {
                    if (ReadPositiveInt(doc, "fileId") is int fileId)
                    {
                        refs.Add(new ProductBlockFileRef
                        {
                            FileId = fileId,
                            Kind = FranchisePortalFileKind.Document,
                            AllowDownload = doc["allowDownload"]?.Type == JTokenType.Boolean && (bool)doc["allowDownload"]
                        });
                    }
                }
            }

            return refs;
        }

        // ---------------------------------------------------------------- từng loại

        private static string ValidateFeatures(JObject obj, BlockValidationContext context)
        {
            // Needs a non-empty items array of objects, each with a non-blank title. This makes
            // the casts in the loop safe.
            var items = RequireObjectArray(obj, "items", "title");
            if (items != null)
            {
                return items;
            }

            foreach (var item in (JArray)obj["items"])
            {
                // IndexOf gives the item's zero-based position, so the path reads items[1].icon
                // for the first item.
                var error = CheckIcon((JObject)item, "items[" + (((JArray)obj["items"]).IndexOf(item) + 1) + "].icon", context);
                if (error != null)
                {
                    return error;
                }
            }

            // After the items, these are checked: an optional image object, up to 12 tags of at
            // most 60 characters each, a ctaText of at most 60 characters, a ctaLink and a layout
            // from the allowed list.
            return CheckImage(obj["image"], "image", context)
                   ?? CheckStringArray(obj, "tags", 12, 60)
                   ?? CheckOptionalString(obj, "ctaText", 60)
                   ?? CheckLink(obj, "ctaLink", "ctaLink")
                   ?? CheckOneOf(obj, "layout", BlockSchema.FeaturesLayouts);
        }

        private static string ValidateHero(string title, JObject obj, BlockValidationContext context)
        {
            // The title comes from the block itself, not from the payload. It is required only for
            // this block type.
            if (string.IsNullOrWhiteSpace(title))
            {
                return "khối mở đầu cần tiêu đề (là tiêu đề H1 của trang)";
            }

            // Every payload field of the hero is optional. A button must have both text and link,
            // or neither.
            return CheckOptionalString(obj, "eyebrow", 300)
                   ?? CheckOptionalString(obj, "description", null)
                   ?? CheckButton(obj, "primaryButton")
                   ?? CheckButton(obj, "secondaryButton")
                   ?? CheckImage(obj["image"], "image", context)
                   ?? CheckOptionalBool(obj, "showPattern");
        }

        private static string ValidateStats(JObject obj, BlockValidationContext context)
        {
            // Each stat needs a non-blank value and label. The array must hold between 1 and 6
            // items.
            var items = RequireObjectArray(obj, "items", "value", "label");
            if (items != null)
            {
                return items;
            }

            if (((JArray)obj["items"]).Count > 6)
            {
                return "'items' tối đa 6 dòng số liệu";
            }

            for (var i = 0; i < ((JArray)obj["items"]).Count; i++)
            {
                var item = (JObject)((JArray)obj["items"])[i];
                // The limits are measured after trimming: 20 characters for value and 160 for
                // label.
                var error = CheckOptionalString(item, "value", 20, $"items[{i + 1}].value")
                            ?? CheckOptionalString(item, "label", 160, $"items[{i + 1}].label");
                if (error != null)
                {
                    return error;
                }
            }

            // images may be left out entirely, because min is 0. When present, it may hold at most
            // 2 images.
            return CheckOptionalBool(obj, "showCoverage")
                   ?? CheckOptionalString(obj, "note", 300)
                   ?? CheckImageArray(obj, "images", 0, 2, context);
        }

        private static string ValidateGallery(JObject obj, BlockValidationContext context)
        {
            // items is required here, because min is 1. It must hold between 1 and 6 images.
            var images = CheckImageArray(obj, "items", 1, 6, context);
            if (images != null)
            {
                return images;
            }

            return CheckOneOf(obj, "frame", BlockSchema.GalleryFrames);
        }

        private static string ValidateLeadForm(JObject obj)
        {
            // All fields are optional, so a payload of {} passes.
            return CheckOptionalString(obj, "eyebrow", 300)
                   ?? CheckOptionalString(obj, "description", null)
                   ?? CheckOptionalString(obj, "submitText", 60)
                   ?? CheckOptionalString(obj, "successText", 300);
        }

        // ---------------------------------------------------------- hàm kiểm trợ

        private static string CheckOptionalString(JObject obj, string field, int? maxLength, string path = null)
        {
            // The path argument only changes the name used in messages. The field is always read
            // from obj itself.
            var token = obj[field];
            path = path ?? field;

            // Absent and JSON null are treated the same, as "not given".
            if (token == null || token.Type == JTokenType.Null)
            {
                return null; // không bắt buộc
            }

            if (token.Type != JTokenType.String)
            {
                return "trường '" + path + "' phải là chuỗi";
            }

            // The length is counted after trimming, so "  abc  " counts as 3 characters. A null
            // maxLength skips this test.
            if (maxLength != null && ((string)token ?? "").Trim().Length > maxLength)
            {
                return $"trường '{path}' tối đa {maxLength} ký tự";
            }

            return null;
        }

        private static string CheckOptionalBool(JObject obj, string field, string path = null)
        {
            var token = obj[field];
            // Only a real JSON boolean passes. Strings such as "true" and numbers are rejected.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Boolean)
            {
                return null;
            }

            return "trường '" + (path ?? field) + "' phải là true/false";
        }

        /// <summary>
        /// Trường liệt kê — giá trị phải thuộc đúng danh sách cho phép (chuỗi rỗng nếu danh sách có).
        /// </summary>
        private static string CheckOneOf(JObject obj, string field, IReadOnlyList<string> allowed)
        {
            // A non-string value is reported as a type error before it is compared with the list.
            var error = CheckOptionalString(obj, field, null);
            if (error != null)
            {
                return error;
            }

            // The value is trimmed and then matched exactly, so the match is case-sensitive. An
            // absent or null field becomes "" and passes only if the allowed list contains "".
            var value = ReadOptionalString(obj, field);
            if (allowed.Contains(value))
            {
                return null;
            }

            // Empty entries are dropped from the list shown in the message.
            var list = string.Join(", ", allowed.Where(a => a.Length > 0).Select(a => "'" + a + "'"));
            return $"trường '{field}' chỉ nhận {list} hoặc để trống";
        }

        private static string CheckLink(JObject obj, string field, string path)
        {
            // The length is checked before the link format, so an overlong link always reports the
            // length error.
            var error = CheckOptionalString(obj, field, 2048, path);
            if (error != null)
            {
                return error;
            }

            var link = ReadOptionalString(obj, field);
            // A blank or whitespace-only link is accepted as "no link". Any other value must pass
            // BlockUrl.IsSafeLink after trimming.
            if (link.Length == 0 || BlockUrl.IsSafeLink(link))
            {
                return null;
            }

            return "link '" + path + "' chỉ nhận https://, tel:, mailto:, #neo hoặc đường dẫn bắt đầu bằng /";
        }

        /// <summary>
        /// Ảnh tải lên máy chủ ảnh hoặc đường dẫn ảnh trong trang. Để trống thì bỏ qua.
        /// </summary>
        private static string CheckImageUrl(JObject obj, string field, string path, BlockValidationContext context)
        {
            // The same order as CheckLink is used: type and the 2048-character cap first, then the
            // image rule that depends on the context's media domain.
            var error = CheckOptionalString(obj, field, 2048, path);
            if (error != null)
            {
                return error;
            }

            var url = ReadOptionalString(obj, field);
            if (url.Length == 0 || BlockUrl.IsSafeImage(url, context.MediaDomain))
            {
                return null;
            }

            var host = BlockUrl.MediaHost(context.MediaDomain);
            var hint = host.Length > 0 ? "https://" + host + "/…" : "máy chủ ảnh";
            return $"ảnh '{path}' chỉ nhận ảnh tải lên ({hint}) hoặc đường dẫn /images/…";
        }

        /// <summary>
        /// Ảnh dạng object {url, alt}, không bắt buộc.
        /// </summary>
        private static string CheckImage(JToken token, string path, BlockValidationContext context)
        {
            // Neither url nor alt is required here. CheckImageArray adds its own rule that at
            // least one of them must be present.
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (!(token is JObject obj))
            {
                return "'" + path + "' phải là object {url, alt}";
            }

            return CheckImageUrl(obj, "url", path + ".url", context)
                   ?? CheckOptionalString(obj, "alt", 300, path + ".alt");
        }

        private static string CheckImageArray(JObject obj, string field, int min, int max, BlockValidationContext context)
        {
            var token = obj[field];
            // The field may be left out only when min is 0. With min of 1 or more, absence gives
            // the "missing" error below.
            if ((token == null || token.Type == JTokenType.Null) && min == 0)
            {
                return null;
            }

            // A value that is not an array gets the same "missing" message as one that is too
            // short.
            if (!(token is JArray items) || items.Count < min)
            {
                return $"thiếu trường '{field}' (mảng, ít nhất {min} ảnh)";
            }

            if (items.Count > max)
            {
                return $"'{field}' tối đa {max} ảnh";
            }

            for (var i = 0; i < items.Count; i++)
            {
                var path = $"{field}[{i + 1}]";
                if (!(items[i] is JObject image))
                {
                    return "'" + path + "' phải là object {url, alt}";
                }

                var error = CheckImage(image, path, context)
                            ?? CheckOptionalString(image, "caption", 300, path + ".caption");
                if (error != null)
                {
                    return error;
                }

                // For example, an item holding only a caption fails, while an item holding only
                // alt passes.
                if (ReadOptionalString(image, "url").Length == 0 && ReadOptionalString(image, "alt").Length == 0)
                {
                    return "'" + path + "' cần link ảnh hoặc mô tả ảnh (alt)";
                }
            }

            return null;
        }

        private static string CheckButton(JObject obj, string field)
        {
            var token = obj[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (!(token is JObject button))
            {
                return "'" + field + "' phải là object {text, link}";
            }

            // Types and lengths are checked first, so the pairing test below reads only values
            // that are either strings or absent.
            var error = CheckOptionalString(button, "text", 60, field + ".text")
                        ?? CheckLink(button, "link", field + ".link");
            if (error != null)
            {
                return error;
            }

            var hasText = ReadOptionalString(button, "text").Length > 0;
            var hasLink = ReadOptionalString(button, "link").Length > 0;
            // Text and link must come together. {"text":"Go"} fails, {"link":"/a"} fails, and {}
            // or a null button passes.
            if (hasText && !hasLink)
            {
                return "nút '" + field + "' có chữ nhưng thiếu link";
            }

            if (!hasText && hasLink)
            {
                return "nút '" + field + "' có link nhưng thiếu chữ";
            }

            return null;
        }

        private static string CheckIcon(JObject item, string path, BlockValidationContext context)
        {
            var error = CheckOptionalString(item, "icon", null, path);
            if (error != null)
            {
                return error;
            }

            var icon = ReadOptionalString(item, "icon");
            // Blank means no icon. Any other name must be known to the host's icon set, and the
            // lookup uses the trimmed name.
            if (icon.Length == 0 || context.Host.FindIcon(icon) != null)
            {
                return null;
            }

            return $"icon '{path}' = '{icon}' không thuộc bộ icon cố định của {context.Host.Label}";
        }

        private static string CheckStringArray(JObject obj, string field, int maxItems, int maxLength)
        {
            var token = obj[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Only an absent or null field is optional. Any other non-array value is an error.
            if (!(token is JArray items))
            {
                return "trường '" + field + "' phải là mảng chuỗi";
            }

            if (items.Count > maxItems)
            {
                return $"'{field}' tối đa {maxItems} mục";
            }

            foreach (var item in items)
            {
                // Each entry must be a non-blank JSON string. Numbers and whitespace-only strings
                // are rejected.
                if (item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item))
                {
                    return "mỗi mục của '" + field + "' phải là chuỗi không rỗng";
                }

                if (((string)item).Trim().Length > maxLength)
                {
                    return $"mỗi mục của '{field}' tối đa {maxLength} ký tự";
                }
            }

            return null;
        }

        private static string ValidateKeyFacts(JObject obj)
        {
            var updatedAt = obj["updatedAt"];
            // updatedAt is required, must be a string, and must match yyyy-MM-dd exactly in the
            // invariant culture. A one-digit month or a time part fails.
            if (updatedAt == null || updatedAt.Type != JTokenType.String
                                  || !DateTime.TryParseExact((string)updatedAt, "yyyy-MM-dd",
                                      CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return "thiếu trường 'updatedAt' (ngày cập nhật, dạng yyyy-MM-dd)";
            }

            // ReadDecimal returns -1 for a non-numeric value, so a string price is reported with
            // the "must not be negative" message.
            var price = ReadDecimal(obj, "priceFrom");
            if (price != null && price < 0)
            {
                return "trường 'priceFrom' không được âm";
            }

            // A float, a string or a negative number becomes -1 and fails the test below. An
            // integer too large for int is clamped to int.MaxValue and then fails the limit of 60.
            var minDays = ReadInt(obj, "transitDaysMin");
            var maxDays = ReadInt(obj, "transitDaysMax");
            if ((minDays != null && minDays < 0) || (maxDays != null && maxDays < 0))
            {
                return "số ngày vận chuyển không được âm";
            }

            // These are lifted nullable comparisons, so an absent value (null) is never greater
            // than 60.
            if (minDays > 60 || maxDays > 60)
            {
                return "số ngày vận chuyển tối đa 60";
            }

            if (minDays != null && maxDays != null && minDays > maxDays)
            {
                return "'transitDaysMin' phải nhỏ hơn hoặc bằng 'transitDaysMax'";
            }

            // The as cast turns a non-array value into null, so such a value is treated as absent
            // instead of being rejected.
            var accepted = obj["acceptedGoods"] as JArray;
            if (accepted != null)
            {
                if (accepted.Count > 6)
                {
                    return "'acceptedGoods' tối đa 6 mục";
                }

                foreach (var item in accepted)
                {
                    if (item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item))
                    {
                        return "mỗi mục của 'acceptedGoods' phải là chuỗi không rỗng";
                    }

                    if (((string)item).Trim().Length > 60)
                    {
                        return $"mỗi mục của 'acceptedGoods' tối đa 60 ký tự";
                    }
                }
            }

            var pickup = obj["pickup"];
            // Only the type of pickup is checked. It has no length limit.
            if (pickup != null && pickup.Type != JTokenType.String && pickup.Type != JTokenType.Null)
            {
                return "trường 'pickup' phải là chuỗi";
            }

            // Khối phải có ít nhất một thông tin.
            var hasFacts = price != null || minDays != null || maxDays != null
                           || (accepted != null && accepted.Count > 0)
                           || ReadOptionalString(obj, "pickup").Length > 0;
            if (!hasFacts)
            {
                return "khối cần ít nhất một thông tin (giá, thời gian, loại hàng nhận hoặc lấy hàng)";
            }

            return null;
        }

        // ---------------------- đọc giá trị; sai kiểu trả -1 để báo không hợp lệ

        private static int? ReadInt(JObject obj, string field)
        {
            var token = obj[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Floats, strings and booleans give the sentinel -1. Callers that expect non-negative
            // values then reject it.
            if (token.Type != JTokenType.Integer)
            {
                return -1; // báo không hợp lệ
            }

            try
            {
                var value = (long)token;
                // Negative values become -1 and values above int.MaxValue are clamped. For
                // example, 3000000000 becomes 2147483647, whereas ReadPositiveInt returns null for
                // that value.
                return value < 0 ? -1 : value > int.MaxValue ? int.MaxValue : (int)value;
            }
            catch (Exception ex) when (ex is OverflowException or InvalidCastException or FormatException)
            {
                return -1;
            }
        }

        private static decimal? ReadDecimal(JObject obj, string field)
        {
            var token = obj[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Integers and floats are accepted. Anything else gives -1, which ValidateKeyFacts
            // reports as a negative price.
            if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
            {
                return -1m; // báo không hợp lệ
            }

            try
            {
                return (decimal)token;
            }
            catch (Exception ex) when (ex is OverflowException or InvalidCastException or FormatException)
            {
                return -1m;
            }
        }

        /// <summary>
        /// Bảng giá theo chế độ 'route' (cần routeId và goodsCategoryId, trả tuyến qua routeRef),
        /// 'weight' (routeId tùy chọn), 'vehicle' hoặc 'manual' (các dòng {label, price}).
        /// </summary>
        private static string ValidatePriceTable(JObject obj, out ProductBlockRouteRef routeRef)
        {
            routeRef = null;
            // mode must be a JSON string and is matched exactly, with no trimming and
            // case-sensitive, so "Route" falls to the default error.
            var mode = obj["mode"]?.Type == JTokenType.String
                ? (string)obj["mode"]
                : null;

            switch (mode)
            {
                case "route":
                    // Both ids must be positive integers within int range. Only after both pass is
                    // routeRef set, so a failure leaves it null.
                    var routeId = ReadPositiveInt(obj, "routeId");
                    if (routeId == null)
                    {
                        return "chế độ 'route' cần trường 'routeId' là số nguyên dương";
                    }

                    var categoryId = ReadPositiveInt(obj, "goodsCategoryId");
                    if (categoryId == null)
                    {
                        return "chế độ 'route' cần trường 'goodsCategoryId' là số nguyên dương";
                    }

                    routeRef = new ProductBlockRouteRef { RouteId = routeId.Value, GoodsCategoryId = categoryId.Value };
                    return null;

                case "weight":
                    // An absent or null routeId is accepted. Any other value must read as a
                    // positive integer, so 0 or "5" fails.
                    return obj["routeId"] == null || obj["routeId"].Type == JTokenType.Null
                        || ReadPositiveInt(obj, "routeId") != null
                        ? null
                        : "chế độ 'weight' cần 'routeId' là số nguyên dương (hoặc bỏ trống)";

                case "vehicle":
                    return null;

                case "manual":
                    // RequireString is used for every listed field, so each row's price must be a
                    // non-blank JSON string. A numeric price such as 100 fails.
                    return RequireObjectArray(obj, "rows", "label", "price");

                default:
                    return "trường 'mode' phải là 'route', 'weight', 'vehicle' hoặc 'manual'";
            }
        }

        private static string ReadOptionalString(JObject obj, string field)
        {
            var token = obj[field];
            // Gives "" for an absent field, JSON null or any non-string value, so callers can test
            // Length without a null check. The result is trimmed.
            return token == null || token.Type != JTokenType.String ? "" : ((string)token ?? "").Trim();
        }

        private static string RequireString(JObject obj, string field)
        {
            var token = obj[field];
            // A whitespace-only string counts as missing.
            return token == null || token.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)token)
                ? "thiếu trường '" + field + "' (chuỗi, không rỗng)"
                : null;
        }

        /// <summary>Mảng đối tượng không rỗng, và mỗi phần tử phải có các trường chuỗi bắt buộc.</summary>
        private static string RequireObjectArray(JObject obj, string arrayField, params string[] requiredFields)
        {
            // A non-array value and an empty array get the same message.
            if (!(obj[arrayField] is JArray array) || array.Count == 0)
            {
                return "thiếu trường '" + arrayField + "' (mảng, ít nhất 1 phần tử)";
            }

            for (var i = 0; i < array.Count; i++)
            {
                // The first bad element stops the check. Positions in messages start at 1.
                if (!(array[i] is JObject item))
                {
                    return $"phần tử thứ {i + 1} của '{arrayField}' không phải object";
                }

                foreach (var field in requiredFields)
                {
                    var error = RequireString(item, field);
                    if (error != null)
                    {
                        return $"phần tử thứ {i + 1} của '{arrayField}': {error}";
                    }
                }
            }

            return null;
        }

        /// <summary>Chỉ nhận số nguyên JSON dương trong phạm vi int; còn lại trả null.</summary>
        private static int? ReadPositiveInt(JObject obj, string field)
        {
            var token = obj[field];
            // Only a JSON integer token is read. Floats and numeric strings return null.
            if (token == null || token.Type != JTokenType.Integer)
            {
                return null;
            }

            try
            {
                var value = (long)token;
                // 0, negatives and values above int.MaxValue give null. For example, 2147483648
                // returns null, unlike ReadInt, which clamps.
                return value > 0 && value <= int.MaxValue ? (int)value : (int?)null;
            }
            catch (Exception ex) when (ex is OverflowException or InvalidCastException or FormatException)
            {
                return null;
            }
        }
    }
}
