namespace Soldevel.BackEnd.Infrastructures.Caching
{
    /// <summary>
    /// Get returns default(T) on a miss, so for value types a cached zero and a missing key look
    /// the same; use GetRawValue or GetOrCreateAsync when that matters. RemoveByPrefix and
    /// GetAllKeys work on key text, so entries meant to be dropped together should share a prefix.
    /// </summary>
    public interface ICacheService
    {
        // Lấy dữ liệu từ cache theo key, trả về default nếu không tìm thấy
        T Get<T>(string key);

        // Lấy dữ liệu từ cache; nếu chưa có thì gọi factory và lưu lại.
        Task<T> GetOrCreateAsync<T>(
            string key, 
            Func<Task<T>> factory, 
            TimeSpan? absoluteExpiration = null, 
            TimeSpan? slidingExpiration = null,
            Microsoft.Extensions.Caching.Memory.CacheItemPriority priority = Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal);
        
        // Thêm hoặc cập nhật dữ liệu vào cache
        void Set<T>(string key, T value, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null, 
            Microsoft.Extensions.Caching.Memory.CacheItemPriority priority = Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal);

        // Xóa 1 key cụ thể khỏi cache
        void Remove(string key);

        // Xóa tất cả key bắt đầu bằng prefix
        void RemoveByPrefix(string prefix);

        // Lấy giá trị thô đang lưu trong cache theo key
        object GetRawValue(string key);

        // Lấy tất cả các key trong cache
        IReadOnlyCollection<string> GetAllKeys();

        // Xóa tất cả key trong cache
        void Clear();
    }
}
