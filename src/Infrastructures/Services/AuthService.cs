/*
 * Exchanges a username and password for a token using the password grant. It first loads the
 * identity server's discovery document, then posts the credentials to the token endpoint named
 * there, with a fixed client id and scope. An error in either step is thrown as an exception
 * carrying the error text; otherwise the token response is returned unchanged.
 */
using IdentityModel.Client;

namespace Soldevel.BackEnd.Infrastructures.Services
{
    public class AuthService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public AuthService(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
        }

        public async Task<TokenResponse> LoginAsync(string username, string password)
        {
            var disco = await _httpClient.GetDiscoveryDocumentAsync("https://id.identity.example");
            if (disco.IsError) throw new Exception(disco.Error);

            // The client secret is read from the IdentityServer:ClientSecret configuration entry
            // on every login.
            var response = await _httpClient.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = disco.TokenEndpoint,
                ClientId = "AppClients",
                ClientSecret = _configuration["IdentityServer:ClientSecret"],
                Scope = "BackEnd",
                UserName = username,
                Password = password
            });

            if (response.IsError) throw new Exception(response.Error);
            return response;
        }
    }
}
