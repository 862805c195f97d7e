using System.Security.Claims;
using System.Text.Encodings.Web;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Connect;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Soldevel.BackEnd.Infrastructures.Mcp.Auth;
using Soldevel.BackEnd.Infrastructures.Networking;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Identity;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Soldevel.BackEnd.Controllers.Connect
{
    /// <summary>
    /// OAuth gate trước connector MCP (kế hoạch §7.4d): đăng nhập tài khoản riêng của
    /// trợ lý AI → đồng ý phạm vi → cấp access token OpenIddict. Token chỉ dùng trên
    /// permission subset MCP, không dùng thay JWT quản trị. Mọi endpoint đăng ký
    /// AllowAnonymous rõ ràng.
    /// </summary>
    // Ẩn khỏi Swagger "Cms": endpoint cho Claude/ChatGPT, không phải API quản trị.
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("connect")]
    public class ConnectController : Controller
    {
        private readonly IOpenIddictApplicationManager _applications;
        private readonly UserManager<User> _users;
        private readonly IUserRoleResolver _roles;
        private readonly McpSurfaceRegistry _surfaces;
        private readonly ILogger<ConnectController> _logger;

        public ConnectController(
            IOpenIddictApplicationManager applications,
            UserManager<User> users,
            IUserRoleResolver roles,
            McpSurfaceRegistry surfaces,
            ILogger<ConnectController> logger)
        {
            _applications = applications;
            _users = users;
            _roles = roles;
            _surfaces = surfaces;
            _logger = logger;
        }

        // ── Login (cookie MCP riêng, scheme ContentMcpLogin) ───────────

        [HttpGet("login")]
        [AllowAnonymous]
        public IActionResult Login(string? returnUrl)
        {
            return View(new ConnectLoginViewModel { ReturnUrl = SafeReturnUrl(returnUrl) });
        }

        [HttpPost("login")]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        [EnableRateLimiting("login")]
        public async Task<IActionResult> Login(ConnectLoginViewModel model)
        {
            // The return URL is re-sanitised on POST because the hidden form field can be edited;
            // LocalRedirect below relies on it being local, and SafeReturnUrl never returns null.
            model.ReturnUrl = SafeReturnUrl(model.ReturnUrl);
            // Mật khẩu không quay ngược lại View (kể cả lỗi) — tránh rò qua HTML;
            // form lỗi phải gõ lại.
            model.Password = null;
            var userName = (model.UserName ?? string.Empty).Trim();
            // The password is read from the raw form rather than the bound model, which was
            // cleared just above so it never reaches the re-rendered view.
            var password = Request.Form["Password"].ToString();

            if (userName.Length == 0 || password.Length == 0)
            {
                model.Error = "Nhập tài khoản và mật khẩu.";
                return View(model);
            }

            var user = await _users.FindByNameAsync(userName);
            // A soft-deleted account gets the same message as an unknown name, so the form does
            // not reveal which accounts exist.
            if (user == null || user.IsDeleted)
            {
                _logger.LogWarning(
                    "OAuth login: tài khoản không tồn tại {UserName} ip={Ip}",
                    userName, HttpContext.Connection.RemoteIpAddress);
                model.Error = "Sai tài khoản hoặc mật khẩu.";
                return View(model);
            }

            // The lockout check comes before the password check, so a locked account is refused
            // even when the password is right and no further failures are counted.
            if (await _users.IsLockedOutAsync(user))
            {
                model.Error = "Tài khoản đang tạm khoá vì nhập sai nhiều lần — thử lại sau 5 phút.";
                return View(model);
            }

            if (!await _users.CheckPasswordAsync(user, password))
            {
                // Each wrong password raises Identity's failed-access count; the lockout above
                // starts once the configured threshold is reached.
                await _users.AccessFailedAsync(user);
                _logger.LogWarning(
                    "OAuth login: sai mật khẩu {UserName} ip={Ip}",
                    userName, HttpContext.Connection.RemoteIpAddress);
                model.Error = "Sai tài khoản hoặc mật khẩu.";
                return View(model);
            }

            // Đăng nhập đúng: xoá số lần nhập sai của tài khoản
            await _users.ResetAccessFailedCountAsync(user);

            // Roles are checked only after the password succeeds, so the denial reason is shown
            // only to someone who knows the password.
            if (await DenialReasonAsync(user) is { } denied)
            {
                _logger.LogWarning("OAuth login: từ chối {UserName}: {Reason}", userName, denied);
                model.Error = denied;
                return View(model);
            }

            // This identity belongs to the short-lived ContentMcpLogin cookie only; token claims
            // are built separately in AuthorizeDecision.
            var claims = new ClaimsIdentity(
                "ContentMcpLogin",
                ClaimTypes.Name,
                ClaimTypes.Role);
            claims.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));
            claims.AddClaim(new Claim(ClaimTypes.Name, user.UserName ?? userName));

            // Không persistent, không tự gia hạn, hết hạn sau 10 phút
            await HttpContext.SignInAsync("ContentMcpLogin", new ClaimsPrincipal(claims), new AuthenticationProperties
            {
                IsPersistent = false,
                AllowRefresh = false,
                ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(10)
            });

            _logger.LogInformation(
                "OAuth login thành công {UserName} (Id {UserId})", user.UserName, user.Id);
            // ReturnUrl is either a local /connect/authorize URL or the denied page, so
            // LocalRedirect will not throw here.
            return LocalRedirect(model.ReturnUrl!);
        }

        // ── Authorize / consent / token (OpenIddict server) ───────────

        [HttpGet("authorize")]
        [AllowAnonymous]
        public async Task<IActionResult> Authorize()
        {
            var request = HttpContext.GetOpenIddictServerRequest()
                ?? throw new InvalidOperationException("Không đọc được yêu cầu OpenIddict.");

            // Without a live login cookie the user is sent to log in, carrying the full authorize
            // URL so the flow resumes here afterwards.
            var login = await HttpContext.AuthenticateAsync("ContentMcpLogin");
            if (!login.Succeeded || login.Principal is null)
            {
                return RedirectToAction(nameof(Login), new
                {
                    returnUrl = Request.PathBase + Request.Path + Request.QueryString
                });
            }

            var user = await FindLoggedInUserAsync(login.Principal);
            if (user is null)
            {
                // The cookie is cleared when its user was deleted after login, so the stale
                // session cannot be used again.
                await HttpContext.SignOutAsync("ContentMcpLogin");
                return RedirectToAction(nameof(Login), new
                {
                    returnUrl = Request.PathBase + Request.Path + Request.QueryString
                });
            }

            // Consent policy runs before the client lookup, so a role or scope denial shows the
            // Denied view rather than an OAuth error.
            var decision = await ConsentDecisionAsync(user, request);
            if (decision.Denial is not null)
                return Denied(decision.Denial);

            var client = await _applications.FindByClientIdAsync(request.ClientId ?? string.Empty);
            if (client is null)
            {
                return Forbid(
                    OpenIddictError(Errors.InvalidClient, "Client chưa đăng ký."),
                    OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            return View("Consent", new ConnectConsentViewModel
            {
                ClientName = await _applications.GetDisplayNameAsync(client) ?? request.ClientId ?? "Client MCP",
                ClientId = request.ClientId ?? string.Empty,
                UserName = user.UserName ?? string.Empty,
                ResourceName = decision.DisplayName,
                // Chỉ các phạm vi đã qua chính sách consent
                Scopes = decision.Scopes
                    .Select(s => new ConnectScopeViewModel
                    {
                        Code = s,
                        Label = ScopeLabels.TryGetValue(s, out var label) ? label : s
                    })
                    .ToList(),
                // Chuyển các tham số yêu cầu authorize sang POST phê duyệt
                Parameters = Request.Query
                    .Where(q => ConsentFormParameters.Contains(q.Key))
                    .Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString()))
                    .ToList()
            });
        }

        [HttpPost("authorize")]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AuthorizeDecision()
        {
            var request = HttpContext.GetOpenIddictServerRequest()
                ?? throw new InvalidOperationException("Không đọc được yêu cầu OpenIddict.");

            // A missing form or missing decision field counts as a refusal, because only "accept"
            // grants access below.
            var decision = Request.HasFormContentType
                ? Request.Form["decision"].LastOrDefault()
                : null;

            // The cookie is read before sign-out; after the sign-out below it is gone even if a
            // later check fails, so any retry needs a fresh login.
            var login = await HttpContext.AuthenticateAsync("ContentMcpLogin");
            if (!login.Succeeded || login.Principal is null)
                return Denied("Phiên đăng nhập đã hết hạn (10 phút) — thêm lại connector để bắt đầu lại.");

            // Phê duyệt xong là phải hết — không để phiên login cookie dùng lại
            await HttpContext.SignOutAsync("ContentMcpLogin");

            if (!string.Equals(decision, "accept", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("OAuth consent: người dùng từ chối client {ClientId}", request.ClientId);
                return Forbid(
                    OpenIddictError(Errors.AccessDenied, "Người dùng không đồng ý cấp quyền."),
                    OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // The user is looked up again at grant time because the account may have been deleted
            // during the ten-minute window.
            var user = await FindLoggedInUserAsync(login.Principal);
            if (user is null)
                return Denied("Tài khoản không còn hoạt động.");

            // Kiểm phạm vi lần hai ở đúng điểm cấp token: yêu cầu POST có thể đã bị
            // sửa so với phạm vi được hiển thị.
            var consent = await ConsentDecisionAsync(user, request);
            if (consent.Denial is not null)
                return Denied(consent.Denial);

            var client = await _applications.FindByClientIdAsync(request.ClientId ?? string.Empty);
            if (client is null)
            {
                return Forbid(
                    OpenIddictError(Errors.InvalidClient, "Client chưa đăng ký."),
                    OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            var clientName = await _applications.GetDisplayNameAsync(client) ?? request.ClientId ?? string.Empty;

            // Claims.Name and Claims.Role are set as the name and role claim types so OpenIddict
            // principal helpers resolve them.
            var identity = new ClaimsIdentity(
                TokenValidationParameters.DefaultAuthenticationType,
                Claims.Name,
                Claims.Role);
            // Only the claims listed in SetDestinations reach the access token; any other claim is
            // dropped from issued tokens.
            identity
                .SetClaim(Claims.Subject, user.Id.ToString())
                .SetClaim(Claims.Name, user.UserName ?? string.Empty)
                .SetClaim("fenlelix_client_id", request.ClientId ?? string.Empty)
                // Tên hiển thị client tự đặt khi đăng ký — đi kèm để audit đọc được
                .SetClaim("fenlelix_client_name", clientName)
                .SetClaim("fenlelix_auth_method", "oauth")
                .SetScopes(consent.Scopes)
                .SetResources(consent.Resources)
                .SetDestinations(claim => claim.Type switch
                {
                    // Các claim định danh người dùng và client đi vào access token
                    Claims.Subject or Claims.Name or
                        "fenlelix_client_id" or "fenlelix_client_name" or "fenlelix_auth_method"
                        => [Destinations.AccessToken],
                    _ => []
                });

            // Ghi nhận ai đồng ý cho client nào, với resource và phạm vi nào
            _logger.LogInformation(
                "OAuth consent: {UserName} (Id {UserId}) đồng ý client {ClientId} \"{ClientName}\" resource [{Resources}] scope [{Scopes}] bỏ [{Dropped}]",
                user.UserName, user.Id, request.ClientId, clientName,
                string.Join(" ", consent.Resources),
                string.Join(" ", consent.Scopes),
                string.Join(" ", consent.DroppedScopes));

            // SignIn on the OpenIddict scheme hands the principal back to OpenIddict, which issues
            // the authorization response to the client.
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        [HttpGet("denied")]
        [AllowAnonymous]
        public IActionResult DeniedPage(string? reason)
        {
            // Only the fixed "missing_request" code maps to a message; any other reason text is
            // ignored, so the query string cannot inject text into the page.
            return Denied(reason == "missing_request"
                ? "Thiếu yêu cầu cấp quyền — hãy thêm connector từ Claude/ChatGPT rồi đăng nhập theo đường dẫn được mở."
                : "Không cấp quyền.");
        }

        /// <summary>
        /// The overridden OnActionExecuting runs for every action in this controller, so login,
        /// consent and denied pages all get no-frame and no-store headers.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Trang đăng nhập/đồng ý MCP cấm nhúng iframe để nút "Đồng ý"
            // không thể bị clickjack
            context.HttpContext.Response.Headers["X-Frame-Options"] = "DENY";
            context.HttpContext.Response.Headers["Content-Security-Policy"] =
                "frame-ancestors 'none'";
            // no-store keeps the login and consent pages, including their anti-forgery tokens, out
            // of browser and proxy caches.
            context.HttpContext.Response.Headers["Cache-Control"] = "no-store";
            base.OnActionExecuting(context);
        }

        private IActionResult Denied(string message)
        {
            return View("Denied", new ConnectDeniedViewModel { Message = message });
        }

        /// <summary>
        /// Chỉ nhận returnUrl nội bộ đi vào /connect/authorize — mọi giá trị khác
        /// được đưa về /connect/denied.
        /// </summary>
        private string SafeReturnUrl(string? returnUrl)
        {
            // The URL must be both local and under /connect/authorize. For example,
            // "/connect/authorize?client_id=x" passes, while "//evil/connect/authorize" fails the
            // local check.
            if (!string.IsNullOrWhiteSpace(returnUrl)
                && Url.IsLocalUrl(returnUrl)
                && returnUrl.StartsWith("/connect/authorize",
                    StringComparison.OrdinalIgnoreCase))
            {
                return returnUrl;
            }
            return "/connect/denied?reason=missing_request";
        }

        private async Task<User?> FindLoggedInUserAsync(ClaimsPrincipal principal)
        {
            // The id comes from the NameIdentifier claim written at login; if it is missing, the
            // session counts as signed out.
            var idClaim = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(idClaim))
                return null;

            var user = await _users.FindByIdAsync(idClaim);
            return user is null || user.IsDeleted ? null : user;
        }

        /// <summary>
        /// Lý do phải từ chối login nếu tài khoản không có quyền MCP — kế hoạch §7.4d: tài khoản
        /// Founder không được cấp cho trợ lý AI; tài khoản khác chỉ qua khi có
        /// ít nhất một quyền MCP. null = được phép tiếp tục.
        /// </summary>
        private async Task<string?> DenialReasonAsync(User user)
        {
            // A null role list is treated as empty, so the account is refused for lacking MCP
            // roles instead of throwing.
            var roles = await _roles.GetRolesAsync(user.Id) ?? new List<string>();

            // Founder is refused even when it also holds MCP roles, because this check runs first.
            if (roles.Contains("Founder"))
                return "Tài khoản Founder không được cấp cho trợ lý AI (kế hoạch §7.4d) — dùng tài khoản riêng chỉ có quyền MCP.";

            if (!roles.Any(McpConstants.IsMcpRole))
                return "Tài khoản chưa có quyền MCP (" + McpConstants.RolePrefixesText + ") — nhờ quản trị gán quyền rồi thử lại.";

            return null;
        }

        /// <summary>
        /// Thẩm định consent theo scope, resource yêu cầu và quyền của tài khoản;
        /// ghi log khi bị từ chối.
        /// </summary>
        private async Task<McpConsentDecision> ConsentDecisionAsync(User user, OpenIddictRequest request)
        {
            var roles = await _roles.GetRolesAsync(user.Id) ?? new List<string>();
            // The policy decides from the requested scopes and resources, the user's roles and the
            // registered surfaces. The filtered result feeds both the consent view and the issued
            // token.
            var decision = McpConsentPolicy.Decide(request.GetScopes(), request.GetResources(), roles, _surfaces);
            if (decision.Denial is not null)
            {
                _logger.LogWarning(
                    "OAuth consent: từ chối {UserName} (Id {UserId}) client {ClientId}: {Reason}",
                    user.UserName, user.Id, request.ClientId, decision.Denial);
            }
            return decision;
        }

        /// <summary>Đóng gói error/error_description cho Forbid theo chuẩn RFC 6749.</summary>
        private static AuthenticationProperties OpenIddictError(string error, string description)
        {
            return new AuthenticationProperties(new Dictionary<string, string?>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
            });
        }

        /// <summary>
        /// Tham số authorize được round-trip qua form consent — chỉ giữ tham số hợp lệ của
        /// OAuth/OIDC.
        /// </summary>
        private static readonly HashSet<string> ConsentFormParameters = new(StringComparer.Ordinal)
        {
            Parameters.ClientId,
            Parameters.RedirectUri,
            Parameters.ResponseType,
            Parameters.ResponseMode,
            Parameters.Scope,
            Parameters.State,
            Parameters.CodeChallenge,
            Parameters.CodeChallengeMethod,
            Parameters.Resource,
            Parameters.Nonce,
            Parameters.Prompt,
            Parameters.MaxAge,
            Parameters.UiLocales,
            Parameters.LoginHint
        };

        /// <summary>Nhãn tiếng Việt cho từng phạm vi — đồng ý cấp quyền nghĩa là biết mình cho cái gì.</summary>
        private static readonly IReadOnlyDictionary<string, string> ScopeLabels =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["content:read"] =
                    "Đọc đề bài, bài viết, trang dịch vụ và tác giả trong kho nội dung; xem trước bài",
                ["content:write"] =
                    "Thêm và đổi trạng thái đề bài; tạo bài nháp, sửa bài, đổi trạng thái bài; ghi nhật ký lượt chạy. Không đăng được bài lên website — việc đó phải bấm trên màn quản trị",
                ["analytics:read"] =
                    "Đọc số liệu vận hành TỔNG HỢP (vận đơn, điểm dừng, đội xe, bảng giá công khai) và danh mục. Chỉ đọc; không có tên, số điện thoại, địa chỉ hay biển số — khách, nhân viên, lái xe, xe chỉ hiện dưới mã băm",
                ["offline_access"] =
                    "Giữ kết nối (refresh token) để không phải đăng nhập lại mỗi giờ"
            };
    }
}
