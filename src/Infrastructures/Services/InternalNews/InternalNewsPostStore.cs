using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// دسترسی داده‌ای پست‌های خبر داخلی و قرائت آن‌ها.
    /// </summary>
    public partial class InternalNewsPostStore : IInternalNewsPostStore
    {
        private readonly IRepository<InternalNewsPost> _repository;
        private readonly IRepository<InternalNewsRead> _reads;

        public InternalNewsPostStore(
            IRepository<InternalNewsPost> repository, IRepository<InternalNewsRead> reads)
        {
            _repository = repository;
            _reads = reads;
        }

        /// <summary>
        /// This matches only while the post still has the expected status and UpdatedTime, so a
        /// concurrent change makes the query empty.
        /// </summary>
        private IQueryable<InternalNewsPost> Target(int postId, InternalNewsPostVersion expected) =>
            _repository.Query().Where(p => p.Id == postId
                && p.Status == expected.Status
                && p.UpdatedTime == expected.UpdatedTime);

        /// <summary>
        /// ثبت قرائت کاربر؛ اگر ردیف قرائت وجود داشت فقط به‌روز می‌شود و گرنه ردیف تازه درج می‌شود.
        /// </summary>
        public async Task MarkReadAsync(int postId, int userId, string userName, bool acknowledge, DateTimeOffset now)
        {
            // TouchReadAsync returning true means an existing read row was updated and no insert
            // is needed.
            var loaded = await TouchReadAsync(postId, userId, userName, acknowledge, now);
            if (loaded) return;

            // On first read, both read times and the acknowledge time come from the same now.
            var row = new InternalNewsRead
            {
                PostId = postId, UserId = userId,
                FirstReadAt = now, LastReadAt = now,
                AcknowledgedAt = acknowledge ? now : null,
                CreatedTime = now, UpdatedTime = now,
                CreatedBy = userId, CreatedByUserName = userName,
                UpdatedBy = userId, UpdatedByUserName = userName,
            };
            // Any insert failure, such as a concurrent insert of the same post and user, is
            // handled as a possible duplicate.
            try { await _reads.InsertAsync(row); }
            catch (Exception)
            {
                // درج همزمان: ردیف ناموفق کنار گذاشته و ردیف موجود به‌روز می‌شود.
                await _reads.RemoveAsync(row);
                var retried = await TouchReadAsync(postId, userId, userName, acknowledge, now);
                // If there is still no row after the retry, the original insert error is rethrown.
                if (!retried) throw;
            }
        }
    }
}
