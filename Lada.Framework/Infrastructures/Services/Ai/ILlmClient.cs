namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>One call to a language model behind an endpoint.</summary>
public interface ILlmClient
{
    Task<LlmResult> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Makes the client for an endpoint (Anthropic's or the OpenAI chat format).</summary>
public interface ILlmClientFactory
{
    ILlmClient Create(LlmEndpoint endpoint);
}
