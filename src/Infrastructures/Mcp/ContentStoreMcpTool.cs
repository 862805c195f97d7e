/*
 * Concrete tools pass their names, access rules and hints to the constructor and implement
 * ExecuteAsync; InvokeAsync handles every call. A call is authorized first, then RunAsync binds
 * the arguments, asks DenyByInput and runs ExecuteAsync. A McpToolDeniedException becomes a failed
 * outcome with its own code, and any other non-cancellation exception becomes INTERNAL_ERROR. The
 * outcome then gets the request id and goes to OnCompletedAsync before it is serialized as the
 * envelope. Cancellation is never caught, so a cancelled call skips OnCompletedAsync and
 * propagates to the server.
 */
using System.Diagnostics;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// Base of every MCP tool: checks the caller (role and scope through <see cref="IMcpToolGuard"/>),
/// binds the snake_case arguments to <typeparamref name="TInput"/>, runs the tool and wraps the
/// outcome in the common envelope. A refusal or a bad argument never reaches ExecuteAsync.
/// </summary>
public abstract class ContentStoreMcpTool<TInput> : McpServerTool
    where TInput : class, new()
{
    /// <summary>
    /// Built once in the constructor and returned unchanged by ProtocolTool, so the advertised
    /// schema and hints are fixed for the tool's lifetime.
    /// </summary>
    private readonly Tool _protocolTool;

    /// <summary>
    /// anyOfRoles and requiredScope are only stored here; IMcpToolGuard checks them on each call in
    /// InvokeAsync.
    /// </summary>
    protected ContentStoreMcpTool(
        string name,
        string title,
        string description,
        IReadOnlyCollection<string> anyOfRoles,
        string requiredScope,
        bool isReadOnly = true,
        bool idempotent = true,
        bool writeOperation = false,
        bool branchScoped = false)
    {
        Name = name;
        Title = title;
        AnyOfRoles = anyOfRoles;
        RequiredScope = requiredScope;
        // IsReadOnly is false for any write tool, whatever isReadOnly says; the other flags are
        // kept as given.
        IsReadOnly = isReadOnly && !writeOperation;
        IsIdempotent = idempotent;
        IsWriteOperation = writeOperation;
        IsBranchScoped = branchScoped;
        // The input schema comes from TInput, the same type ParseArguments binds to later, so the
        // advertised arguments and the binding follow one definition; DestructiveHint and
        // OpenWorldHint are always false.
        _protocolTool = new Tool
        {
            Name = name,
            Title = title,
            Description = description,
            InputSchema = McpJson.BuildInputSchema(typeof(TInput)),
            Annotations = new ToolAnnotations
            {
                Title = title,
                ReadOnlyHint = isReadOnly,
                IdempotentHint = idempotent,
                DestructiveHint = false,
                OpenWorldHint = false,
            },
        };
    }

    public string Name { get; }
    public string Title { get; }
    public IReadOnlyCollection<string> AnyOfRoles { get; }
    public string RequiredScope { get; }
    public bool IsReadOnly { get; }
    public bool IsIdempotent { get; }
    public bool IsWriteOperation { get; }
    /// <summary>The tool answers only for the caller's own branch (analytics).</summary>
    public bool IsBranchScoped { get; }

    public override Tool ProtocolTool => _protocolTool;

    public override IReadOnlyList<object> Metadata { get; } = Array.Empty<object>();

    /// <summary>The error code of an argument that does not bind.</summary>
    protected virtual string ArgumentErrorCode => "VALIDATION_ERROR";

    /// <summary>A refusal that depends on the input (null lets the call through).</summary>
    protected virtual string? DenyByInput(TInput input, McpCallerContext caller) => null;

    /// <summary>
    /// Called only after authorization, a successful bind and a null DenyByInput. The actor is
    /// built from the authorized caller and the request id. Warnings on the returned outcome may be
    /// appended afterwards.
    /// </summary>
    protected abstract Task<McpToolOutcome> ExecuteAsync(
        TInput input, ContentActor actor, IServiceProvider services, CancellationToken cancellationToken);

    /// <summary>Runs after every call, refused or not (the analytics tools log it).</summary>
    protected virtual Task OnCompletedAsync(McpToolCompletion completion, IServiceProvider services,
        CancellationToken cancellationToken) => Task.CompletedTask;

    public override async ValueTask<CallToolResult> InvokeAsync(
        RequestContext<CallToolRequestParams> request, CancellationToken cancellationToken = default)
    {
        // This check sits before the try, so a missing provider propagates out of InvokeAsync
        // instead of becoming an envelope.
        var services = request.Services ?? throw new InvalidOperationException("MCP request has no service provider");
        var arguments = request.Params?.Arguments;
        // The HTTP trace identifier ties the tool call to the web request's logs; outside an HTTP
        // context a new GUID in "N" form is used. The same id reaches the actor, the outcome, the
        // completion record and the internal-error message.
        var requestId = services.GetService<IHttpContextAccessor>()?.HttpContext?.TraceIdentifier
            ?? Guid.NewGuid().ToString("N");
        var watch = Stopwatch.StartNew();
        // Stays null when authorization throws, so OnCompletedAsync gets a null Caller for refused
        // calls.
        McpCallerContext? caller = null;
        McpToolOutcome outcome;
        try
        {
            caller = await services.GetRequiredService<IMcpToolGuard>()
                .AuthorizeAsync(request.User, AnyOfRoles, RequiredScope, cancellationToken);
            outcome = await RunAsync(arguments, caller, requestId, services, cancellationToken);
        }
        catch (McpToolDeniedException ex)
        {
            outcome = McpToolOutcome.Fail(ex.Code, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The full exception is logged only on the server; the client gets the tool name and
            // the request id, which leads back to this log entry.
            services.GetRequiredService<ILoggerFactory>().CreateLogger(GetType())
                .LogError(ex, "MCP {Tool} lỗi rid={RequestId}", Name, requestId);
            outcome = McpToolOutcome.Fail("INTERNAL_ERROR", $"Lỗi máy chủ khi chạy {Name} (mã tra cứu {requestId})");
        }
        watch.Stop();
        // Set after the try so every outcome, denials and internal errors included, carries the
        // id.
        outcome.RequestId = requestId;

        try
        {
            // Runs for every produced outcome. A failure here is only logged as a warning and
            // never changes what the client receives.
            await OnCompletedAsync(new McpToolCompletion
            {
                Tool = Name,
                Arguments = arguments,
                RequestId = requestId,
                ElapsedMs = watch.ElapsedMilliseconds,
                Outcome = outcome,
                Caller = caller,
                User = request.User,
            }, services, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            services.GetRequiredService<ILoggerFactory>().CreateLogger(GetType())
                .LogWarning(ex, "MCP {Tool} không ghi được nhật ký gọi rid={RequestId}", Name, requestId);
        }

        // IsError mirrors Success, and the whole envelope, errors included, is sent as one JSON
        // text block.
        return new CallToolResult
        {
            IsError = !outcome.Success,
            Content = [new TextContentBlock { Text = McpJson.Serialize(Envelope(outcome)) }],
        };
    }

    /// <summary>
    /// Order matters: a bind failure returns before DenyByInput, and a DenyByInput refusal returns
    /// before ExecuteAsync. The tool body therefore only sees a bound, permitted input.
    /// </summary>
    private async Task<McpToolOutcome> RunAsync(IDictionary<string, System.Text.Json.JsonElement>? arguments,
        McpCallerContext caller, string requestId, IServiceProvider services, CancellationToken cancellationToken)
    {
        TInput input;
        List<string> unknownKeys;
        try
        {
            // Keys that TInput does not define are collected rather than rejected; they come back
            // as a warning after a successful run.
            input = McpJson.ParseArguments<TInput>(arguments!, out unknownKeys);
        }
        catch (McpArgumentException ex)
        {
            // Field is the exception path in snake_case, matching the names the client sent; a
            // null path is converted as an empty string.
            return McpToolOutcome.Fail(ArgumentErrorCode, $"Tham số không hợp lệ: {ex.Message}",
                [new McpIssue { Code = ArgumentErrorCode, Field = McpJson.ToSnakeCasePath(ex.Path ?? string.Empty), Message = ex.Message }]);
        }

        var denied = DenyByInput(input, caller);
        if (denied != null)
            return McpToolOutcome.Fail("FORBIDDEN", denied);

        var outcome = await ExecuteAsync(input, caller.ToActor(requestId), services, cancellationToken);
        // Example: extra keys foo and bar add one warning ending in "foo, bar", after whatever
        // warnings ExecuteAsync already added.
        if (unknownKeys.Count > 0)
            outcome.Warnings.Add($"Bỏ qua tham số không có trong schema: {string.Join(", ", unknownKeys)}");
        return outcome;
    }

    /// <summary>
    /// The anonymous object fixes which outcome properties the client sees and in what order;
    /// property naming is left to McpJson.Serialize.
    /// </summary>
    private static object Envelope(McpToolOutcome outcome) => new
    {
        outcome.Success,
        outcome.Data,
        outcome.ErrorCode,
        outcome.Message,
        outcome.Errors,
        outcome.Warnings,
        outcome.Extra,
        outcome.RowCount,
        outcome.NextSteps,
        outcome.RequestId,
    };
}
