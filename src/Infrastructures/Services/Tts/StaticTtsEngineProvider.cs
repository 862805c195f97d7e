namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Trả về một engine cố định.
/// </summary>
public sealed class StaticTtsEngineProvider(ITtsEngine engine) : ITtsEngineProvider
{
    /// <inheritdoc />
    public Task<ITtsEngine> GetAsync(CancellationToken cancellationToken)
    {
        // Returns the same engine instance on every call.
        return Task.FromResult(engine);
    }
}
