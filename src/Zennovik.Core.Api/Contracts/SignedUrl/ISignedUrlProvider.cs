/*
 * Declares generating an upload URL for a file; minutes defaults to 30.
 */
namespace Zennovik.Core.Api.Services.SignedUrl
{
    public interface ISignedUrlProvider
    {
        Task<string> GenerateUploadUrl(string fileName, string contentType, string? folderId = null, int minutes = 30);
    }
}
