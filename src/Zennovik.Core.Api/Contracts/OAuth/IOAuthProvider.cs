/*
 * Declares an OAuth flow: build the authorization URL with scopes, return URL and state pairs,
 * exchange the returned code and state for tokens, then derive the application's return URL.
 */
using Zennovik.Core.Api.Models;

namespace Zennovik.Core.Api.Services.OAuth
{
    public interface IOAuthProvider
    {
        string AuthorizationUrl(string scopes, string returnUrl, params KeyValuePair<string, string>[] stateParameters);
        Task<ExternalTokenResponse> GetAccessToken(string code, string state);
        string ApplicationReturnUrl(ExternalTokenResponse model);
    }
}
