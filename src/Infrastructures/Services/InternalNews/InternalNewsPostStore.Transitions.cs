using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// Status changes of a post, each applied only while the post is still in the state the caller
    /// read (its status and UpdatedTime, or only its status for archiving). Every change moves
    /// UpdatedTime, so a second caller holding the old version is refused.
    /// </summary>
    public partial class InternalNewsPostStore
    {
        public async Task<bool> TryPublishAsync(int postId, InternalNewsPostVersion expected, InternalNewsPublishWrite write)
        {
            var post = await Target(postId, expected).FirstOrDefaultAsync();
            if (post == null) return false;

            post.Status = InternalNewsStatus.Published;
            post.PublishedBlocksJson = write.BlocksJson;
            post.PublishedBlocksFingerprint = write.Fingerprint;
            // The first publish dates the post; later ones only mark it republished.
            if (write.FirstPublish || !post.PublishedAt.HasValue) post.PublishedAt = write.Now;
            else post.RepublishedAt = write.Now;
            Touch(post, write.Now, write.UserId, write.UserName);
            return await _repository.UpdateAsync(post) > 0;
        }

        public async Task<bool> TryScheduleAsync(int postId, InternalNewsPostVersion expected, DateTimeOffset publishAt,
            DateTimeOffset now, int userId, string userName)
        {
            var post = await Target(postId, expected).FirstOrDefaultAsync();
            if (post == null) return false;

            post.Status = InternalNewsStatus.Scheduled;
            post.PublishAt = publishAt;
            post.ScheduledBy = userId;
            Touch(post, now, userId, userName);
            return await _repository.UpdateAsync(post) > 0;
        }

        /// <summary>Back to draft; a schedule is dropped with it. The published snapshot is kept.</summary>
        public async Task<bool> TryUnpublishAsync(int postId, InternalNewsPostVersion expected, DateTimeOffset now,
            int userId, string userName)
        {
            var post = await Target(postId, expected).FirstOrDefaultAsync();
            if (post == null) return false;

            post.Status = InternalNewsStatus.Draft;
            post.PublishAt = null;
            post.ScheduledBy = null;
            Touch(post, now, userId, userName);
            return await _repository.UpdateAsync(post) > 0;
        }

        public async Task<bool> TryArchiveAsync(int postId, InternalNewsStatus expected, DateTimeOffset now,
            int userId, string userName)
        {
            var post = await _repository.Query().FirstOrDefaultAsync(p => p.Id == postId && p.Status == expected);
            if (post == null) return false;

            post.Status = InternalNewsStatus.Archived;
            Touch(post, now, userId, userName);
            return await _repository.UpdateAsync(post) > 0;
        }

        /// <summary>
        /// Updates the user's read row of the post when there is one (last read, and the
        /// acknowledgement the first time it is given); false when there is none yet.
        /// </summary>
        private async Task<bool> TouchReadAsync(int postId, int userId, string userName, bool acknowledge, DateTimeOffset now)
        {
            var read = await _reads.Query().FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);
            if (read == null) return false;

            read.LastReadAt = now;
            if (acknowledge && read.AcknowledgedAt == null) read.AcknowledgedAt = now;
            read.UpdatedTime = now;
            read.UpdatedBy = userId;
            read.UpdatedByUserName = userName;
            await _reads.UpdateAsync(read);
            return true;
        }

        private static void Touch(InternalNewsPost post, DateTimeOffset now, int userId, string userName)
        {
            post.UpdatedTime = now;
            post.UpdatedBy = userId;
            post.UpdatedByUserName = userName;
        }
    }
}
