/*
 * Declares async retrieval of the user's email address, which may be null.
 */
namespace Zennovik.Core.Api.Services.Profile
{
    public interface IUserProfileService
    {
        Task<string?> GetUserEmailAsync();
    }
}
