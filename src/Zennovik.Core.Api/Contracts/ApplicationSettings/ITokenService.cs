/*
 * Declares token operations: refreshing an access token from client credentials and a refresh
 * token, saving a token, and looking one up by request model.
 */
using Zennovik.Core.Domain.Entities.UserManagement;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Api.Services
{
    public interface ITokenService
    {
        /// <summary>
        /// The result is typed as object, so callers must cast or serialize it themselves.
        /// </summary>
        Task<object> RefreshAccessTokenAsync(string clientId, string clientSecret, string refreshToken);
        Task<int> SaveToken(Token token);
        Task<Token> GetAccessToken(TokenRequestModel model);
    }
    public enum QueryType
    {
        Select,
        ExecuteQuery
    }
}
