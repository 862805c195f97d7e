/*
 * Fills a stored prompt template with the caller's input and sends it as one user message to the
 * injected chat completion service. Each attempt that reaches the chat call is saved as an
 * AiCallLog row, holding either Success with the response text or Failed with the exception
 * message. Failures are logged and then rethrown, so callers still see the original exception.
 */
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Repositories;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using System;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    public class OpenAiService : IOpenAiService
    {
        private readonly IChatCompletionService _chatService;
        private readonly IRepository<AiCallLog> _aiCalllogRepository;
        private readonly IRepository<PromptTemplate> _promptTemplateRepository;

        public OpenAiService(
            IChatCompletionService chatService,
            IRepository<AiCallLog> aiCalllogRepository,
            IRepository<PromptTemplate> promptTemplateRepository)
        {
            _chatService = chatService;
            _aiCalllogRepository = aiCalllogRepository;
            _promptTemplateRepository = promptTemplateRepository;
        }

        public async Task<string> CallPromptTemplateAsync(int templateId, string input)
        {
            var template = await _promptTemplateRepository.GetByIdAsync(templateId);
            // A missing template throws before the log object is built, so unknown IDs leave no
            // AiCallLog row.
            if (template == null)
            {
                throw new Exception($"Prompt ID {templateId} không tìm thấy.");
            }

            // Every {{input}} placeholder is replaced; a template without one is sent unchanged
            // and the input is dropped.
            var finalPrompt = template.Template.Replace("{{input}}", input);

            var log = new AiCallLog
            {
                Prompt = finalPrompt,
                AgentName = "LegacyOpenAi",
                ToolName = "CallPromptTemplate",
                ModelName = "gpt-4o"
            };

            try
            {
                var chatHistory = new ChatHistory();
                chatHistory.AddUserMessage(finalPrompt);
                var chatResult = await _chatService.GetChatMessageContentAsync(chatHistory);

                // A null Content is stored and returned as an empty string rather than null.
                var responseText = chatResult.Content ?? string.Empty;
                log.Response = responseText;
                log.Status = AiCallStatus.Success;
                await _aiCalllogRepository.InsertAsync(log);

                return responseText;
            }
            catch (Exception ex)
            {
                log.Status = AiCallStatus.Failed;
                log.ErrorMessage = ex.Message;
                await _aiCalllogRepository.InsertAsync(log);
                throw;
            }
        }
    }
}
