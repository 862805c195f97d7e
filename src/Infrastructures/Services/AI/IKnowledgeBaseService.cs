namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service tra cứu Knowledge Base nội bộ cho AI Agent.
    /// </summary>
    public interface IKnowledgeBaseService
    {
        /// <summary>
        /// Lấy toàn bộ Knowledge Base đang active đã được format sẵn để AI Agent dùng làm ngữ cảnh.
        /// </summary>
        Task<string> GetKnowledgeContextAsync();
    }
}
