/*
 * Handles one image's metadata update and the helpers the article service shares. SetImageStatus
 * runs every check first and changes nothing until they all pass. It then changes the image,
 * stamps the parent article and writes an audit entry, all inside one transaction.
 * BuildPublishCheckInput reruns the content gate on the article's current text and takes a
 * snapshot of its live images for the publish checker, with optional approval-form values that
 * never reach the record. The remaining helpers load an article by id or topic code, stamp
 * updates, copy content into a version row, count images per decision and map an image entity to
 * its model.
 */
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
	public partial class ContentArticleService : IContentArticleService
	{
		/// <summary>
		/// Accepts lowercase letters and digits in groups joined by single hyphens: "abc-123"
		/// matches, while "Abc", "-abc" and "abc--x" do not.
		/// </summary>
		private static readonly Regex SlugRegex = new(@"^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// Sửa metadata một ảnh trong bộ ảnh. Không cho sửa bộ ảnh của bài đã
		/// đăng/lưu trữ, và không cho đặt &quot;Sẵn sàng/đã kết&quot; khi chưa có
		/// file ảnh.
		/// </summary>
		public async Task<ContentStoreResult<ContentImageItem>> SetImageStatus(ContentImageStatusModel model, ContentActor actor)
		{
			// A null actor becomes an empty one, so the later reads of UserId and UserName cannot
			// throw; UserName then falls back to an empty string.
			actor ??= new ContentActor();
			if (model == null)
			{
				return ContentStoreResult<ContentImageItem>.Fail("VALIDATION_ERROR", "Thiếu payload cập nhật ảnh");
			}

			// Soft-deleted images count as missing, and the article lookup below does not filter
			// on IsDeleted.
			var image = await _imageRepo.Query().FirstOrDefaultAsync(i => i.Id == model.ImageId && !i.IsDeleted);
			if (image == null)
			{
				return ContentStoreResult<ContentImageItem>.Fail("IMAGE_NOT_FOUND", $"Không có ảnh #{model.ImageId}");
			}

			var article = await _articleRepo.Query().FirstOrDefaultAsync(a => a.Id == image.ArticleId);
			if (article == null)
			{
				return ContentStoreResult<ContentImageItem>.Fail("ARTICLE_NOT_FOUND", $"Không có bài #{image.ArticleId}");
			}
			// Only Published and Archived lock the image set; every other status falls through to
			// validation.
			if (article.Status == ContentArticleStatus.Published || article.Status == ContentArticleStatus.Archived)
			{
				return ContentStoreResult<ContentImageItem>.Fail(
					"INVALID_TRANSITION",
					$"Bài đang ở trạng thái \"{EnumHelper.GetDescription(article.Status)}\" — không sửa được bộ ảnh");
			}

			// Errors pile up instead of returning at the first one, so the caller gets every
			// problem at once.
			var validation = new ContentStoreValidationResult();
			// Ảnh quyết định "Không dùng ảnh" thì file chẳng có ý nghĩa — bắt nhất quán.
			if (image.Decision == ContentImageDecision.None &&
			    (!string.IsNullOrWhiteSpace(model.AssetUrl) || !string.IsNullOrWhiteSpace(model.OgAssetUrl)))
			{
				validation.AddError(
					"VALIDATION_ERROR",
					"IMG_DECISION_NONE",
					nameof(ContentImageStatusModel.AssetUrl),
					$"Ảnh #{image.OrderNo} đã quyết định \"không ảnh\" ({image.NoneReason}) — đổi quyết định trước khi nộp file");
			}
			// Bản OG chỉ có nghĩa cho ảnh đại diện/OG.
			if (!string.IsNullOrWhiteSpace(model.OgAssetUrl) && image.Role != ContentImageRole.Featured)
			{
				validation.AddError(
					"VALIDATION_ERROR",
					"IMG_OG_ROLE",
					nameof(ContentImageStatusModel.OgAssetUrl),
					"Chỉ ảnh đại diện / OG mới có bản OG");
			}
			// Both URLs go through the same checks; a blank value is skipped because blank means
			// keep the stored URL.
			foreach (var (url, field) in new[] { (model.AssetUrl, nameof(ContentImageStatusModel.AssetUrl)), (model.OgAssetUrl, nameof(ContentImageStatusModel.OgAssetUrl)) })
			{
				if (string.IsNullOrWhiteSpace(url))
				{
					continue;
				}
				// Length is measured after trimming, so surrounding whitespace never pushes a URL
				// over the limit.
				if (url.Trim().Length > ImageAssetUrlMaxLength)
				{
					validation.AddError("VALIDATION_ERROR", "MAX_LENGTH", field, $"{field} dài quá {ImageAssetUrlMaxLength} ký tự");
				}
				else if (!IsSafeAssetUrl(url))
				{
					validation.AddError("VALIDATION_ERROR", "IMG_URL_SCHEME", field, $"{field} phải là đường dẫn tương đối hoặc http/https");
				}
			}
			// Sẵn sàng / đã kết = cần file để hiển thị (trừ quyết định "không ảnh").
			var newStatus = model.Status ?? image.Status;
			// The status and asset are checked as they will be after the update. For example, an
			// image that already has an AssetUrl may be set to Ready with no URL in the payload.
			var newAssetUrl = string.IsNullOrWhiteSpace(model.AssetUrl) ? image.AssetUrl : model.AssetUrl.Trim();
			if (newStatus is ContentImageStatus.Ready or ContentImageStatus.Accepted)
			{
				// An image decided as None may be Ready or Accepted without a file.
				if (string.IsNullOrWhiteSpace(newAssetUrl) && image.Decision != ContentImageDecision.None)
				{
					validation.AddError(
						"VALIDATION_ERROR",
						"IMG_STATUS_NO_ASSET",
						nameof(ContentImageStatusModel.Status),
						$"Chưa có file ảnh thì không đặt trạng thái \"{EnumHelper.GetDescription(newStatus)}\"");
				}
			}
			// Nothing on the image or article has been changed yet, so a failed validation leaves
			// the tracked entities as they were.
			if (!validation.IsValid)
			{
				return ContentStoreResult<ContentImageItem>.FromValidation(validation);
			}

			// One timestamp is shared by the image, the article stamp and the audit row, so all
			// three agree.
			var now = DateTimeOffset.UtcNow;
			if (!string.IsNullOrWhiteSpace(model.AssetUrl))
			{
				image.AssetUrl = model.AssetUrl.Trim();
			}
			if (!string.IsNullOrWhiteSpace(model.OgAssetUrl))
			{
				image.OgAssetUrl = model.OgAssetUrl.Trim();
			}
			if (model.Status.HasValue)
			{
				image.Status = model.Status.Value;
			}
			// A null QaNote leaves the JSON alone. A blank one clears it to null. Any other value
			// replaces the whole JSON with a single qaNote property.
			if (model.QaNote != null)
			{
				// QA note nằm bên trong QaChecklistJson.
				image.QaChecklistJson = string.IsNullOrWhiteSpace(model.QaNote)
					? null
					: ContentStoreJson.Serialize(new { qaNote = model.QaNote.Trim() });
			}
			image.UpdatedBy = actor.UserId;
			image.UpdatedByUserName = actor.UserName ?? string.Empty;
			image.UpdatedTime = now;
			// Touch only changes the article in memory; it is saved by the UpdateAsync inside the
			// transaction.
			Touch(article, actor, now);

			// The image update, article update and audit insert run in this transaction. Any
			// exception rolls it back and is rethrown to the caller.
			using var tx = _imageRepo.BeginTransaction();
			try
			{
				await _imageRepo.UpdateAsync(image);
				await _articleRepo.UpdateAsync(article);
				await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
					actor,
					"set_image_status",
					nameof(ContentImage),
					image.Id,
					ContentStoreJson.Serialize(new { image.ArticleId, image.OrderNo, image.Status, image.AssetUrl, image.OgAssetUrl }),
					now));
				await tx.CommitAsync();
			}
			catch
			{
				await tx.RollbackAsync();
				throw;
			}

			return ContentStoreResult<ContentImageItem>.Ok(image.ToItem());
		}

		/// <summary>
		/// Ảnh bài là đường dẫn tương đối trên site (không trỏ ra máy chủ khác), hoặc
		/// URL tuyệt đối dùng <b>http/https</b> và hợp lệ. Chặn <c>javascript:</c>/<c>data:</c>/
		/// <c>file:</c> — những thứ sẽ chạy được khi trang dựng thẻ <c>&lt;img src&gt;
		/// </c>.
		/// </summary>
		private static bool IsSafeAssetUrl(string url)
		{
			var value = url.Trim();
			// A value starting with "/" is accepted unless
			// ContentAuthorService.LaDuongDanRaMayChuKhac returns true for it. Anything else must
			// parse as an absolute URI with an http or https scheme.
			if (value.StartsWith("/", StringComparison.Ordinal) && !ContentAuthorService.LaDuongDanRaMayChuKhac(value))
			{
				return true;
			}

			return Uri.TryCreate(value, UriKind.Absolute, out var uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		public async Task<ContentStoreResult<ContentPublishCheckModel>> PublishCheck(int articleId)
		{
			// A missing article gives a null result rather than a Fail result, so callers must
			// check for null.
			var article = await DetailQuery().FirstOrDefaultAsync(a => a.Id == articleId);
			return article == null
				? null
				: ContentStoreResult<ContentPublishCheckModel>.Ok(_publishChecker.Check(BuildPublishCheckInput(article)));
		}

		/// <summary>
		/// Dựng input cho <see cref="IPublishPreconditionChecker"/> từ một bài.
		/// </summary>
		/// <param name="overrides">
		/// Form duyệt: nếu gửi giá trị, cổng dùng nó để dựng input NHƯNG KHÔNG ghi
		/// vào bản ghi. Lý do/ghi chú bỏ trống trong form thì coi như không có,
		/// không lấy giá trị cũ của bài.
		/// </param>
		private ContentPublishCheckInput BuildPublishCheckInput(ContentArticle article, ContentArticleApproveModel overrides = null)
		{
			var brief = ContentStoreJson.Deserialize<ContentArticleBriefModel>(article.BriefJson);
			// BriefJson may deserialize to null, while FAQ falls back to an empty list so the gate
			// always gets a list.
			var faq = ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>();

			// Cổng phase-1 — chạy lại trên nội dung hiện tại của bài.
			var gateResult = _gate.Check(new ContentGateInput
			{
				Title = article.Title,
				AltTitles = ContentStoreJson.DeserializeStringList(article.AltTitlesJson),
				MetaDescription = article.MetaDescription,
				Cta = article.Cta,
				BodyMarkdown = article.BodyMarkdown,
				Faq = faq,
				BriefTexts = ContentStoreJson.FlattenStrings(brief),
				MaskPlaceholders = false
			});

			// Images are filtered to non-deleted and ordered by OrderNo. With overrides present, a
			// blank reason or note becomes null instead of the article's value. For example, a
			// form with an empty OverrideNote yields null, while calling with no form yields
			// article.OverrideNote.
			return new ContentPublishCheckInput
			{
				ArticleId = article.Id,
				Status = article.Status,
				PageType = article.PageType,
				AuthorId = article.AuthorId,
				AuthorName = article.Author?.FullName,
				AuthorProfileUrl = article.Author?.ProfileUrl,
				CheckerId = article.CheckerId,
				Brief = brief,
				Images = (article.Images ?? new List<ContentImage>())
					.Where(i => !i.IsDeleted)
					.OrderBy(i => i.OrderNo)
					.Select(i => new ContentImageItemSnapshot
					{
						Id = i.Id,
						OrderNo = i.OrderNo,
						Role = i.Role,
						Decision = i.Decision,
						Status = i.Status
					}).ToList(),
				PublishWithoutImages = overrides?.PublishWithoutImages ?? article.PublishWithoutImages,
				PublishWithoutImagesReason = string.IsNullOrWhiteSpace(overrides?.PublishWithoutImagesReason)
					? (overrides == null ? article.PublishWithoutImagesReason : null)
					: overrides.PublishWithoutImagesReason.Trim(),
				SelfScoreTotal = article.SelfScoreTotal,
				OverrideNote = string.IsNullOrWhiteSpace(overrides?.OverrideNote)
					? (overrides == null ? article.OverrideNote : null)
					: overrides.OverrideNote.Trim(),
				GateResult = gateResult
			};
		}

		/// <summary>
		/// Tải bài cho thao tác sửa/soạn — khoá theo id khi có (<paramref name="articleId"/>
		/// &gt; 0), ngược lại theo topic_code. Không thấy thì trả null.
		/// </summary>
		private async Task<ContentArticle> FindForEdit(int? articleId, string topicCode = null)
		{
			// A positive id wins and topicCode is then ignored; zero, a negative id or null falls
			// through to the topic code.
			if (articleId.HasValue && articleId.Value > 0)
			{
				return await _articleRepo.Query().FirstOrDefaultAsync(a => a.Id == articleId.Value);
			}

			if (string.IsNullOrWhiteSpace(topicCode))
			{
				return null;
			}

			// The topic code is trimmed and must match exactly; a blank code returns null without
			// querying.
			var code = topicCode.Trim();
			return await _articleRepo.Query().FirstOrDefaultAsync(a => a.TopicCode == code);
		}

		private static string NotFoundMessage(int? articleId, string topicCode = null)
		{
			// Picks the message on the same id test FindForEdit uses, so it names whichever key
			// was actually looked up.
			return articleId.HasValue && articleId.Value > 0
				? $"Không có bài #{articleId.Value}"
				: $"Không có bài cho đề {topicCode}";
		}

		private static void Touch(ContentArticle article, ContentActor actor, DateTimeOffset now)
		{
			// Shared update stamp; a null UserName is stored as an empty string.
			article.UpdatedBy = actor.UserId;
			article.UpdatedByUserName = actor.UserName ?? string.Empty;
			article.UpdatedTime = now;
		}

		private static ContentArticleVersion NewVersion(ContentArticle article, string changedBy, string note, ContentActor actor, DateTimeOffset now)
		{
			// Copies the article's current content under CurrentVersionNo as it stands, without
			// incrementing it.
			var version = new ContentArticleVersion
			{
				ArticleId = article.Id,
				VersionNo = article.CurrentVersionNo,
				Title = article.Title,
				MetaDescription = article.MetaDescription,
				BodyMarkdown = article.BodyMarkdown,
				FaqJson = article.FaqJson,
				BriefJson = article.BriefJson,
				SelfScoreJson = article.SelfScoreJson,
				ChangedBy = string.IsNullOrWhiteSpace(changedBy) ? article.DraftedBy : changedBy,
				ChangeNote = note
			};
			// The version gets the same actor and timestamp as the change that created it.
			version.Stamp(actor, now);
			return version;
		}

		/// <summary>
		/// Một mục issue cho chỗ trống [[CẦN …]] còn sót trong bài — cơ chế ô chờ
		/// đã bỏ.
		/// </summary>
		private static ContentStoreIssue ChoTrongConSot(int soLuong) => new ContentStoreIssue
		{
			Rule = "LEGACY_PLACEHOLDER",
			Field = nameof(ContentArticle.BodyMarkdown),
			Message = $"Bài còn {soLuong} chỗ trống [[CẦN …]] — cơ chế ô chờ đã bỏ, những chỗ này sẽ bị xoá khi đăng "
				+ "(câu chứa nó lên website sẽ cụt). Cách đúng: viết thẳng số vào bài; số chưa có thì viết định tính "
				+ "và ghi khoản còn thiếu vào brief.data_needed, hoặc để bài ở needs_data kèm lý do"
		};

		// ------------------------------------------------------------------
		// Helpers — ảnh
		// ------------------------------------------------------------------

		private static Dictionary<string, int> CountImages(IEnumerable<ContentImageModel> images)
		{
			// A null sequence counts as empty, and null entries are skipped when counting.
			var list = images?.ToList() ?? new List<ContentImageModel>();
			var byDecision = new Dictionary<string, int>();
			// Every enum value gets a key, even at zero. For example, three images with two
			// decided None give "None" = 2 and 0 for each other decision.
			foreach (var decision in Enum.GetValues<ContentImageDecision>())
			{
				byDecision[decision.ToString()] = list.Count(i => i != null && i.Decision == decision);
			}
			return byDecision;
		}

		/// <summary>
		/// Maps the brief fields of an image; the stored TextOnImageJson is turned back into a
		/// list.
		/// </summary>
		private static ContentImageModel ToImageModel(ContentImage image)
		=> new ContentImageModel
		{
			OrderNo = image.OrderNo,
			Role = image.Role,
			H2Key = image.H2Key,
			Decision = image.Decision,
			NoneReason = image.NoneReason,
			FrameCode = image.FrameCode,
			Lane = image.Lane,
			Tool = image.Tool,
			WidthPx = image.WidthPx,
			HeightPx = image.HeightPx,
			TextOnImage = ContentStoreJson.Deserialize<List<ContentTextOnImageModel>>(image.TextOnImageJson),
			BriefVi = image.BriefVi,
			CaptionAlt = image.CaptionAlt,
			PromptEn = image.PromptEn,
			StyleBaseVersion = image.StyleBaseVersion,
			DoNotExtra = image.DoNotExtra,
		};
	}
}
