/*
 * Runs the content checks before an agency page can be published. The intro HTML is turned into
 * plain text once, then checked for word count and for near-duplication against other agencies'
 * intros, and the FAQ JSON is parsed. The intro, FAQ entries, paused message and the alt text and
 * captions of this agency's public media are then collected into one list. That list is scanned
 * for phone numbers and run through the content gate, and every problem found is recorded on the
 * check as blocking.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// NỘI DUNG ở tầng 1 (chặn lên site): giới thiệu đúng khung từ, không trùng bưu cục khác,
    /// hỏi đáp đúng định dạng, và KHÔNG chứa số điện thoại (kể cả trong nội dung từng ảnh).
    ///
    /// Cổng nội dung (<see cref="ContentGateText"/>) cũng được chạy ngay trên server.
    /// </summary>
    public sealed class AgencyContentPublishPreconditions : IAgencyPublishPrecondition
    {
        /// <summary>
        /// Works synchronously and returns a completed task; all findings go onto check rather than
        /// being thrown.
        /// </summary>
        public Task EvaluateAsync(AgencyPublishContext context, AgencyPublishCheck check)
        {
            var profile = context.Profile;

            // The same plain text feeds the word count, the trigram comparison and the phone and
            // gate scans, so all of them judge what the public page shows.
            var intro = AgencyContentRules.HtmlToText(profile.Intro);
            // An empty intro gets only the "missing" block: no word count, no duplicate lookup,
            // and it is left out of publicTexts.
            if (intro.Length == 0)
            {
                check.Block("Intro", $"Chưa có đoạn giới thiệu ({AgencyContentRules.IntroMinWords}–{AgencyContentRules.IntroMaxWords} từ).");
            }
            else
            {
                var words = AgencyContentRules.CountWords(intro);
                // The bounds are inclusive, so 150 and 400 words pass and 149 or 401 are blocked.
                if (words is < AgencyContentRules.IntroMinWords or > AgencyContentRules.IntroMaxWords)
                    check.Block("Intro", $"Giới thiệu cần {AgencyContentRules.IntroMinWords}–{AgencyContentRules.IntroMaxWords} từ (hiện có {words}).");

                // FindDuplicate skips the corpus entry with this agency's own id and returns the
                // other agency with the highest percent at or above DuplicatePercent, or null.
                var duplicate = context.IntroCorpus.FindDuplicate(
                    profile.AgencyId, AgencyContentRules.Trigrams(intro));
                if (duplicate is not null)
                    check.Add(new AgencyPublishIssue
                    {
                        Code = "DUPLICATE_INTRO",
                        Blocking = true,
                        Field = "Intro",
                        RelatedAgencyId = duplicate.AgencyId,
                        Message = $"Giới thiệu giống {duplicate.Percent}% với bưu cục \"{duplicate.DisplayName}\" (#{duplicate.AgencyId}) — mỗi trang phải viết riêng.",
                    });
            }

            // A null result blocks FaqJson and also keeps the FAQ out of the phone and gate scans
            // below, since there are no items to add.
            var faq = AgencyContentRules.ParseFaq(profile.FaqJson);
            if (faq is null)
                check.Block("FaqJson", "Hỏi đáp không đúng định dạng (mảng các câu có Q và A).");

            // --- Số điện thoại: nội dung đầy đủ của trang công khai. ---
            var publicTexts = new List<AgencyPublicText>();
            if (intro.Length > 0) publicTexts.Add(new AgencyPublicText("Intro", intro));
            if (faq is not null) publicTexts.AddRange(AgencyContentRules.FaqTexts(faq));
            // PausedMessage is added as stored, without HtmlToText.
            if (!string.IsNullOrWhiteSpace(profile.PausedMessage))
                publicTexts.Add(new AgencyPublicText("PausedMessage", profile.PausedMessage!));

            // This is the same filter the media precondition uses, so only media of this agency
            // that count as public are scanned.
            var publicMedia = context.Media.Where(m =>
                m.AgencyId == profile.AgencyId && AgencyPublicMedia.IsPublic(m)).ToList();
            foreach (var media in publicMedia)
                publicTexts.AddRange(AgencyContentRules.MediaTexts(media.Id, media.AltText, media.Caption));

            // Each match becomes its own blocking issue, so a number repeated in two fields is
            // reported twice.
            foreach (var hit in AgencyContentRules.FindPhones(publicTexts))
            {
                check.Add(new AgencyPublishIssue
                {
                    Code = "PHONE_IN_CONTENT",
                    Blocking = true,
                    Field = hit.Field,
                    Position = hit.Position,
                    Message = AgencyContentRules.PhoneMessage(hit),
                });
            }

            // --- Cổng nội dung trên ĐÚNG nội dung trang công khai. ---
            foreach (var issue in AgencyContentRules.GateErrors(publicTexts))
            {
                // Each error returned by the gate becomes a blocking issue that keeps the gate's
                // rule and position.
                check.Add(new AgencyPublishIssue
                {
                    Code = "CONTENT_GATE",
                    Blocking = true,
                    Field = issue.Field,
                    Position = issue.Position,
                    Rule = issue.Rule,
                    Message = AgencyContentRules.GateMessage(issue),
                });
            }

            return Task.CompletedTask;
        }
    }
}
