/*
 * Exposes account endpoints: login and token refresh for anonymous callers, and a password change
 * for signed-in ones. Each action builds a result object and returns it with HTTP 200 even when it
 * fails, so clients read the outcome from the Result and Message fields rather than the status
 * code. Credential checks, token issuing and password updates are left to IUserService. The
 * controller only validates the model, fills identity fields from the caller's claims and forwards
 * the request. Two private GetLoginResult overloads turn an issued access token into a LoginResult
 * by reading its claims, and they admit only the staff user type.
 */
using IdentityModel.Client;
using System.IdentityModel.Tokens.Jwt;
using Lada.Framework.Data.Domains.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;

namespace Soldevel.BackEnd.Controllers.Identity
{
    /// <summary>
    /// The class-level Authorize applies to every action here, so only Login and RefreshToken,
    /// marked AllowAnonymous, can be called without a token.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AccountController : ControllerBase
    {
        private IConfiguration _configuration;
        private readonly UserManager<User> _userManager;
        private readonly IUserService _userService;
        /// <summary>
        /// The UserType claim value that GetLoginResult requires; any other value, or a missing
        /// claim, yields an access-denied result with no tokens filled in.
        /// </summary>
        private int STAFF_USER_TYPE = 10;

        public AccountController(IConfiguration configuration, UserManager<User> userManager, IUserService userService)
        {
            _configuration = configuration;
            _userManager = userManager;
            _userService = userService;
        }

        [AllowAnonymous]
        [HttpPost("Login")]
        [EnableRateLimiting("login")]
        public async Task<IActionResult> Login([FromBody] LoginModel model)
        {
            LoginResult result = new LoginResult();

            // Validation errors come back inside a 200 response, with every message from every
            // model entry joined by newlines into Message; two failed fields give "A\nB".
            if (!ModelState.IsValid)
            {
                var errors = ModelState.Values
                .SelectMany(v => v.Errors.Select(e => e.ErrorMessage))
                .ToList();
                result.Result = Lada.Framework.DTO.Result.ValidityError;
                result.Message = string.Join("\n", errors);
                return Ok(result);
            }

            // The service decides success or failure, and its result is passed through unchanged
            // with status 200.
            result = await _userService.Login(model);
            return Ok(result);
        }

        /// <summary>
        /// AllowAnonymous: the refresh token and its DeviceId identify the caller, so a client can
        /// renew after its access token has expired.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("RefreshToken")]
        public async Task<IActionResult> RefreshToken([FromBody] RefreshTokenModel model)
        {
            LoginResult result = new LoginResult();
            // The service alone decides whether the refresh token and DeviceId pair is accepted,
            // and the placeholder result is replaced by its answer whatever the outcome.
            result = await _userService.RefreshToken(model.RefreshToken, model.DeviceId);

            return Ok(result);
        }

        [HttpPut("ChangePassword")]
        public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel model)
        {
            UserResult result = new UserResult();
            // Unlike Login, errors go into ErrorList one message per item while Message holds a
            // fixed text, and only entries whose state is Invalid are scanned.
            if (!ModelState.IsValid)
            {
                result.Result = Lada.Framework.DTO.Result.ValidityError;
                result.Message = "Thông tin đổi mật khẩu chưa hợp lệ";
                var errs = ModelState.Values.Where(v => v.ValidationState == ModelValidationState.Invalid).ToList();
                foreach (var err in errs)
                {
                    var errors = err.Errors;
                    foreach (var e in errors)
                    {
                        result.ErrorList.Add(e.ErrorMessage);
                    }
                }

                return Ok(result);
            }

            // Identity comes from the authenticated principal's claims; if UserHelper resolves no
            // user, the request is rejected before the service is called.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Lada.Framework.DTO.Result.ValidityError;
                result.Message = "Không xác định được người dùng";

                return Ok(result);
            }

            // The audit fields and the target user are taken from the token, overwriting whatever
            // the client sent in the body.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            model.UserId = currentUser.UserId;
            if (model.UserId != currentUser.UserId)
            {
                if (!User.IsInRole("Admin") && !User.IsInRole("Founder"))
                {
                    result.Result = Lada.Framework.DTO.Result.ValidityError;
                    result.Message = "Bạn không có quyền đổi mật khẩu cho người dùng này";

                    return Ok(result);
                }
            }

            // The service performs the password update for model.UserId, and its result is
            // returned as 200.
            result = await _userService.ChangePassword(model);
            return Ok(result);
        }

        /// <summary>
        /// Builds a LoginResult from an IdentityModel TokenResponse by parsing the access token's
        /// claims with ReadJwtToken, which only decodes the token, so claims are taken as issued.
        /// </summary>
        private async Task<LoginResult> GetLoginResult(TokenResponse tokenResponse)
        {
            LoginResult result = new LoginResult();

            var tokenHandler = new JwtSecurityTokenHandler();
            var tokenSecure = tokenHandler.ReadJwtToken(tokenResponse.AccessToken);

            var userType = tokenSecure.Claims.FirstOrDefault(c => c.Type == "UserType");
            var expired = tokenSecure.Claims.FirstOrDefault(c => c.Type == "exp");
            var email = tokenSecure.Claims.FirstOrDefault(c => c.Type == "email");
            var fullName = tokenSecure.Claims.FirstOrDefault(c => c.Type == "FullName");
            var roles = tokenSecure.Claims.FirstOrDefault(c => c.Type == "Roles");
            var id = tokenSecure.Claims.FirstOrDefault(c => c.Type == "sub");
            var userName = tokenSecure.Claims.FirstOrDefault(c => c.Type == "preferred_username");
            var phoneNumber = tokenSecure.Claims.FirstOrDefault(c => c.Type == "phone_number");

            // A missing UserType claim falls through to the denial branch, but a present
            // non-numeric value makes int.Parse throw. For example, "10" passes, while "5" returns
            // ValidityError with empty token fields.
            if (userType != null && int.Parse(userType.Value) == STAFF_USER_TYPE)
            {
                result.Token = tokenResponse.AccessToken;
                result.RefreshToken = tokenResponse.RefreshToken;
                // ExpiredTime is local now plus ExpiresIn, while ExpiredTimestamp prefers the
                // token's own exp claim. With ExpiresIn 3600 and no exp claim, the timestamp is
                // now plus one hour in Unix seconds.
                result.ExpiredTime = DateTimeOffset.Now.AddSeconds(tokenResponse.ExpiresIn);
                result.ExpiredTimestamp = expired != null ? long.Parse(expired.Value) : result.ExpiredTime.ToUnixTimeSeconds();
                result.Email = email != null ? email.Value : "";
                result.FullName = fullName != null ? fullName.Value : "";
                // A present sub must be an integer string or int.Parse throws; an absent sub
                // becomes 0, and absent text claims become empty strings.
                result.Id = id != null ? int.Parse(id.Value) : 0;
                result.UserName = userName != null ? userName.Value : "";
                result.PhoneNumber = phoneNumber != null ? phoneNumber.Value : "";
            }
            else
            {
                result.Result = Lada.Framework.DTO.Result.ValidityError;
                result.Message = "Bạn không có quyền truy cập!";
            }

            return result;
        }

        /// <summary>
        /// Same mapping as the TokenResponse overload, for a RefreshTokenResult whose fields use
        /// the snake_case names access_token, refresh_token and expires_in.
        /// </summary>
        private async Task<LoginResult> GetLoginResult(Soldevel.BackEnd.Infrastructures.DTO.Results.Accounts.RefreshTokenResult tokenResponse)
        {
            LoginResult result = new LoginResult();

            var tokenHandler = new JwtSecurityTokenHandler();
            var tokenSecure = tokenHandler.ReadJwtToken(tokenResponse.access_token);

            var userType = tokenSecure.Claims.FirstOrDefault(c => c.Type == "UserType");
            var expired = tokenSecure.Claims.FirstOrDefault(c => c.Type == "exp");
            var email = tokenSecure.Claims.FirstOrDefault(c => c.Type == "email");
            var fullName = tokenSecure.Claims.FirstOrDefault(c => c.Type == "FullName");
            var roles = tokenSecure.Claims.FirstOrDefault(c => c.Type == "Roles");
            var id = tokenSecure.Claims.FirstOrDefault(c => c.Type == "sub");
            var userName = tokenSecure.Claims.FirstOrDefault(c => c.Type == "preferred_username");
            var phoneNumber = tokenSecure.Claims.FirstOrDefault(c => c.Type == "phone_number");

            // Same staff check, parse rules and fallbacks as the other overload, so any change to
            // claim handling has to be made in both.
            if (userType != null && int.Parse(userType.Value) == STAFF_USER_TYPE)
            {
                result.Token = tokenResponse.access_token;
                result.RefreshToken = tokenResponse.refresh_token;
                result.ExpiredTime = DateTimeOffset.Now.AddSeconds(tokenResponse.expires_in);
                result.ExpiredTimestamp = expired != null ? long.Parse(expired.Value) : result.ExpiredTime.ToUnixTimeSeconds();
                result.Email = email != null ? email.Value : "";
                result.FullName = fullName != null ? fullName.Value : "";
                result.Id = id != null ? int.Parse(id.Value) : 0;
                result.UserName = userName != null ? userName.Value : "";
                result.PhoneNumber = phoneNumber != null ? phoneNumber.Value : "";
            }
            else
            {
                result.Result = Lada.Framework.DTO.Result.ValidityError;
                result.Message = "Bạn không có quyền truy cập!";
            }

            return result;
        }
    }
}
