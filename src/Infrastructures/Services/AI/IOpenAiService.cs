namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service gọi OpenAI API
    /// </summary>
    public interface IOpenAiService
    {
        /// <summary>
        /// Hàm gọi dùng chung để truyền mẫu Template ID và thông số vào OpenAi
        /// </summary>
        Task<string> CallPromptTemplateAsync(int templateId, string input);
    }
}
