/*
 * Builds the web host in two phases. RegisterGeneralServices fills the service collection: MVC
 * with Newtonsoft JSON, the EF context and a raw IDbConnection on one required connection string,
 * memory cache, a CORS policy, Hangfire storage and server, and SignalR with an optional Redis
 * backplane. ConfigAndRunApp then assembles the middleware pipeline, maps endpoints, schedules
 * recurring jobs and blocks in app.Run. The CORS policy name is the state both phases share: it is
 * registered in the first and applied in the second, so both go through policyName.
 */
using System.Linq;
using AutoMapper;
using Dapper;
using Hangfire;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.Authorization;
using Soldevel.BackEnd.Infrastructures.Database;
using Soldevel.BackEnd.Infrastructures.Hubs;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Soldevel.BackEnd.Infrastructures.Middleware;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using StackExchange.Redis;
using System.Data;
using System;

namespace Soldevel.BackEnd.Infrastructures.Startup;

public static class GeneralRegister
{
    static readonly string policyName = "default";

    public static void RegisterGeneralServices(this IServiceCollection services,
                                        IConfiguration Configuration)
    {
        services.AddControllersWithViews().AddNewtonsoftJson(x =>
        {
            // Cyclic object graphs, such as entities with back-references, are cut short instead
            // of making serialization throw.
            x.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // DefaultContractResolver keeps C# property names as declared instead of camel-casing
            // them, matching the PascalCase SignalR setting below.
            x.SerializerSettings.ContractResolver = new DefaultContractResolver();
        });
        var connectionString = Configuration.GetConnectionString("FenlelixConnection");
        // A missing or blank value fails the app at startup rather than at the first query, and
        // the message names both ways to supply the value.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                "Thiếu chuỗi kết nối 'ConnectionStrings:FenlelixConnection'. Hãy tạo appsettings.json (tham khảo appsettings.example.json) hoặc đặt biến môi trường ConnectionStrings__FenlelixConnection."
            );
        }
        // DatabaseProvider "PostgreSql" picks the PostgreSQL stand-in; absent, SQL Server as before.
        services.AddDbContext<LadaDbContext>(options => options.UseConfiguredDatabase(Configuration, connectionString),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        // Transient, so each resolution creates a new connection with the same provider choice and
        // connection string as the EF context, for code that issues SQL directly.
        services.AddTransient<IDbConnection>((sp) => DatabaseProvider.CreateConnection(Configuration, connectionString));
        // Đăng ký MemoryCache mặc định
        services.AddMemoryCache();

        // A missing section yields an empty array, which selects the localhost-only branch below.
        var allowedOrigins = Configuration.GetSection("AllowedOrigins").Get<string[]>() ?? [];
        services.AddCors(options =>
        {
            options.AddPolicy(policyName, builder =>
            {
                if (allowedOrigins.Length > 0)
                {
                    builder
                        .WithOrigins(allowedOrigins)
                        .SetIsOriginAllowed(origin =>
                        {
                            // An origin that is not an absolute URI, such as the literal null a
                            // browser sends from sandboxed pages, passes only by exact match.
                            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
                            {
                                return allowedOrigins.Contains(origin);
                            }
                            return uri.Host == "localhost" || uri.Host == "127.0.0.1" || allowedOrigins.Contains(origin);
                        })
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials();
                }
                else
                {
                    builder
                        .SetIsOriginAllowed(origin =>
                        {
                            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
                            {
                                return false;
                            }
                            return uri.Host == "localhost" || uri.Host == "127.0.0.1";
                        })
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials();
                }
                // These headers are exposed so browser scripts can read download file names and
                // the Retry-After and X-RateLimit-Policy headers that the rate limiter writes on
                // 429 responses.
                builder.WithExposedHeaders("Content-Disposition", "Retry-After", "X-RateLimit-Policy");
            });
        });

        // Cấu hình Hangfire sử dụng SqlServer
        services.AddHangfire(x => x.UseConfiguredStorage(Configuration, Configuration.GetConnectionString("FenlelixConnection")));
        // Cấu hình Hangfire Server
        services.AddHangfireServer();

        // Cấu hình SignalR (Real-time); dùng Redis backplane khi có cấu hình kết nối Redis.
        var redisConnection = Configuration.GetSection("CacheSettings:RedisConnectionString").Value;
        // The server pings every 15 seconds and treats a client as gone after 30 seconds without
        // hearing from it. Hub exception details are sent to clients.
        var signalRBuilder = services.AddSignalR(options =>
        {
            options.EnableDetailedErrors = true;
            options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            options.ClientTimeoutInterval = TimeSpan.FromSeconds(30);
        }).AddJsonProtocol(options =>
        {
            options.PayloadSerializerOptions.PropertyNamingPolicy = null; // Giữ nguyên tên thuộc tính (PascalCase)
        });

        // Without a Redis connection string, hubs run in-process only, so a message reaches only
        // the clients connected to the same instance.
        if (!string.IsNullOrWhiteSpace(redisConnection))
        {
            // The channel prefix keeps this app's hub traffic apart on a shared Redis.
            // AbortOnConnectFail false lets startup go on while Redis is down and reconnect later,
            // with 3000 ms per connect attempt and 3 retries. FailFast makes publishes fail at
            // once during an outage instead of queueing.
            signalRBuilder.AddStackExchangeRedis(redisConnection, options =>
            {
                options.Configuration.ChannelPrefix = RedisChannel.Literal("FenlelixNotify");
                options.Configuration.AbortOnConnectFail = false;
                options.Configuration.ConnectTimeout = 3000;
                options.Configuration.ConnectRetry = 3;
                options.Configuration.BacklogPolicy = BacklogPolicy.FailFast;
            });
        }
    }

    public static void ConfigAndRunApp(this WebApplication app)
    {
        #region Config-And-Run-App
        // 2. Cấu hình Middleware pipeline
        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            // Outside Development, unhandled exceptions are re-executed through this branch, which
            // writes the problem+json body from GlobalExceptionResponse instead of a stack trace.
            app.UseExceptionHandler(appBuilder => appBuilder.Run(context =>
            {
                var logger = context.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("GlobalExceptionHandler");
                return GlobalExceptionResponse.WriteAsync(context, logger);
            }));
            app.UseHsts();
        }

        // Swagger UI chỉ bật ở Development.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        #endregion Config-Mvc

        // Access to the dashboard is decided by HangfireAuthorizationFilter, and the dashboard
        // sits ahead of the CORS and authentication middleware in the pipeline.
        app.UseHangfireDashboard(
            "/hangfire",
            new DashboardOptions
            {
                Authorization = [new HangfireAuthorizationFilter()]
            });

        // CORS comes before authentication and the rate limiter, so preflight requests are
        // answered before they reach either.
        app.UseCors(policyName);
        app.UseFrontendOriginValidation();
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        app.UseContentStoreMcpGate();

        app.UseAuthentication();

        // Rate limiting follows UseAuthentication, so the limiter sees the authenticated principal
        // when picking a partition. OPTIONS requests bypass it entirely.
        app.UseWhen(context => !HttpMethods.IsOptions(context.Request.Method), app =>
        {
            app.UseRateLimiter();
        });

        app.UseAuthorization();
        app.UseContentStoreMcpUserRateLimit();

        app.MapControllers();
        app.MapContentStoreMcp();

        app.MapHub<NotificationHub>("/hubs/notification");
        app.MapHub<ChatHub>("/hubs/chat");

        // Khởi tạo cấu hình AutoMapper tập trung
        AutoMapperConfig.Init();

        // Recurring jobs are registered again on every start through the container's Hangfire
        // manager and storage, and each returned line is logged.
        var recurringJobLines = RecurringJobCatalog.RegisterAutoJobs(
            app.Services.GetRequiredService<IRecurringJobManager>(),
            app.Services.GetRequiredService<JobStorage>());
        foreach (var line in recurringJobLines)
        {
            app.Logger.LogInformation("Hangfire recurring job — {Line}", line);
        }

        // This call blocks until shutdown, so everything above must be configured before it.
        app.Run();
    }
}
