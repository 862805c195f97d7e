namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Kết quả một lần quét trạng thái tự chọn đã quá hạn.
    /// </summary>
    public sealed record ChatPresenceExpirySweepResult
    {
        /// <summary>Số bản ghi quá hạn.</summary>
        public int ExpiredLogCount { get; init; }

        /// <summary>Số người được đặt lại.</summary>
        public int ResetCount { get; init; }

        /// <summary>Số hội thoại đã trả lại.</summary>
        public int ReturnedConversationCount { get; init; }
    }
}
