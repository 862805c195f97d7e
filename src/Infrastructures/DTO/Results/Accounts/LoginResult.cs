/*
 * Carries sign-in output: the tokens, user identity, permissions, token expiry and the user's
 * agency, on top of the BaseResult outcome. RefreshTokenResult uses snake_case property names, so
 * by default it serializes as access_token, expires_in and refresh_token.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Accounts
{
    using Lada.Framework.DTO;

    public class LoginResult : BaseResult
    {
        public string? Token { get; set; }
        public string? RefreshToken { get; set; }
        public string? UserName { get; set; }
        public string? FullName { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public int Id { get; set; }
        public bool IsFounder { get; set; }
        public string? Permission { get; set; } // Comma-separated list of permission codes
        /// <summary>
        /// The expiry is held both here and in ExpiredTimestamp, and nothing in this class keeps
        /// the two consistent.
        /// </summary>
        public DateTimeOffset ExpiredTime { get; set; }
        public long ExpiredTimestamp { get; set; } // Token expiry timestamp (seconds)

        // Agency info
        public int AgencyId { get; set; }
        public string? AgencyName { get; set; }
        public string? AgencyAddress { get; set; }
        public string? AgencyPhone { get; set; }
    }

    public class RefreshTokenResult
    {
        public string? access_token { get; set; }
        public int expires_in { get; set; }
        public string? refresh_token { get; set; }
    }
}
