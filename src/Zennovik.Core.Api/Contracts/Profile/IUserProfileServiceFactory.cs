/*
 * Declares creating a profile service from an access token, with the provider given either as a
 * string or as a StorageProvider value.
 */
using Zennovik.Core.Domain.Enums;

namespace Zennovik.Core.Api.Services.Profile
{
    public interface IUserProfileServiceFactory
    {
        IUserProfileService CreateProfileService(string provider, string accessToken);
        IUserProfileService CreateProfileService(StorageProvider provider, string accessToken);
    }
}
