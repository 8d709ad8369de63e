/*
 * Declares synchronous lookup of a Google OAuth2 UserCredential by user name.
 */
using Google.Apis.Auth.OAuth2;

namespace Zennovik.Core.Api.Services.CloudStorage
{
    public interface IUserCredentialProvider
    {
        UserCredential GetUserCredential(string userName);
    }
}
