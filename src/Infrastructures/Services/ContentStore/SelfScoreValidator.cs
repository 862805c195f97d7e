using System;
using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
	public class SelfScoreValidator : ISelfScoreValidator
	{
		private const string Code = "SCORE_INCONSISTENT";

		public SelfScoreValidationResult Validate(ContentSelfScoreModel score)
		{
			var result = new SelfScoreValidationResult();

			if (score == null)
			{
				result.AddError(Code, "SCORE_MISSING", "SelfScore",
					"Thiếu phiếu tự chấm (SelfScore) — bài nào cũng phải kèm phần (d)");
				return result;
			}

			// ---- Thiếu trường vận hành ----
			if (score.GatePassed == null)
				result.AddError(Code, "SCORE_GATE_PASSED_MISSING", "SelfScore.GatePassed",
					"Thiếu GatePassed — phải ghi rõ bài đã qua cổng chặn hay chưa");
			if (score.Total == null)
				result.AddError(Code, "SCORE_TOTAL_MISSING", "SelfScore.Total",
					"Thiếu tổng điểm Total");
			if (score.Verdict == null)
				result.AddError(Code, "SCORE_VERDICT_MISSING", "SelfScore.Verdict",
					"Thiếu kết luận Verdict (pass / pass_after_data / revise / rewrite / hold)");

			// A null Sections dictionary is treated as empty, so each standard section is then
			// reported missing instead of throwing.
			var sections = score.Sections ?? new Dictionary<string, ContentSelfScoreSectionModel>();

			// ---- 6 mục phải có đủ: điểm 0 .. max, Max đúng ----
			int sum = 0, scored = 0;
			foreach (var kv in SelfScoreSections.MaxByKey)
			{
				var key = kv.Key;
				var max = kv.Value;
				var path = "SelfScore.Sections." + key;

				// A key that is present but has a null value counts as missing.
				if (!sections.TryGetValue(key, out var section) || section == null)
				{
					result.AddError(Code, "SCORE_SECTION_MISSING", path,
						$"Thiếu mục {key} (tối đa {max} điểm) trong phiếu tự chấm");
					continue;
				}

				// Max is optional, and only a stated value that differs is an error.
				if (section.Max.HasValue && section.Max.Value != max)
					result.AddError(Code, "SCORE_SECTION_MAX_WRONG", path + ".Max",
						$"Điểm tối đa mục {key} phải là {max}, phiếu ghi {section.Max.Value}");

				if (section.Score == null)
				{
					result.AddError(Code, "SCORE_SECTION_SCORE_MISSING", path + ".Score",
						$"Mục {key} chưa có điểm Score");
				}
				else
				{
					if (section.Score.Value < 0 || section.Score.Value > max)
						result.AddError(Code, "SCORE_SECTION_SCORE_RANGE", path + ".Score",
							$"Điểm mục {key} = {section.Score.Value} nằm ngoài khoảng 0..{max}");
					// Out-of-range scores are still added and counted. For example, a score of 12
					// in a section with max 10 adds 12, so the Total check still runs and a
					// mismatch message shows the raw sum.
					sum += section.Score.Value;
					scored++;
				}
			}

			// mục lạ — cảnh báo, không chặn
			foreach (var k in sections.Keys)
				if (!SelfScoreSections.MaxByKey.ContainsKey(k))
					result.AddWarning("SCORE_SECTION_UNKNOWN", "SelfScore.Sections." + k,
						$"Mục {k} không thuộc 6 mục chuẩn — bị bỏ qua khi tính tổng");

			// ---- Total phải = tổng 6 mục ----
			if (scored == SelfScoreSections.MaxByKey.Count && score.Total != null && score.Total.Value != sum)
				result.AddError(Code, "SCORE_TOTAL_MISMATCH", "SelfScore.Total",
					$"Total = {score.Total.Value} nhưng tổng 6 mục = {sum}");

			// ---- reviewerTodos đủ 3 việc ----
			var todoCount = score.ReviewerTodos == null
				? 0
				: score.ReviewerTodos.Count(t => !string.IsNullOrWhiteSpace(t));
			// Whitespace-only entries are not counted, so three entries with one blank give a
			// count of 2 and fail.
			if (score.ReviewerTodos == null || todoCount != 3)
				result.AddError(Code, "SCORE_TODOS_COUNT", "SelfScore.ReviewerTodos",
					$"ReviewerTodos phải có đúng 3 việc không rỗng cho người duyệt, hiện có {todoCount}");

			// ---- Cổng CMS: ép trạng thái theo tổng điểm ----
			result.Total = score.Total ?? sum;
			// Total falls back to the computed sum when it is missing, and the status gate is
			// skipped whenever any error has been recorded.
			if (!result.IsValid)
				return result;

			var forced = ContentArticleTransitions.InitialStatus(
				score.GatePassed, result.Total, score.Verdict, out var reason);
			// Draft is the normal starting status, so only a different status is reported as
			// forced.
			if (forced != ContentArticleStatus.Draft)
			{
				result.ForcedStatus = forced;
				result.ForcedReason = reason;
			}

			return result;
		}
	}
}
