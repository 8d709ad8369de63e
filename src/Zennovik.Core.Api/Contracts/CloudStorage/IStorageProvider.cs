using Zennovik.Core.Domain.Enums;
using Zennovik.Core.Domain.Interfaces;
using System.Net.Http;
using Zennovik.Core.Api.Models;

namespace Zennovik.Core.Api.Services.CloudStorage
{
    /// <summary>
    /// Contract for cloud storage providers
    /// </summary>
    public interface IStorageProvider
    {
        /// <summary>
        /// The provider type (Google, AWS, Azure, etc.)
        /// </summary>
        StorageProvider Provider { get; }
        /// <summary>
        /// This reports whether the provider supports SignedUrl; check it before calling that
        /// method.
        /// </summary>
        bool HasSignedUrlCapability { get; }
        string StorageOwner { get; }
        /// <summary>
        /// Uploads a file to cloud storage
        /// </summary>
        /// <param name="id">The ID of the file to upload</param>
        /// <param name="fileName">The name to save the file as</param>
        /// <param name="fileStream">The file content stream</param>
        /// <param name="folderId">Optional folder ID (depending on provider)</param>
        /// <param name="folderName">Optional folder name (depending on provider)</param>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <param name="contentType">MIME type of the file</param>
        /// <param name="accessControlList">Optional access control list for the file</param>
        /// <returns>The uploaded item</returns>
        Task<StorageItem> UploadFileAsync(string id, string fileName, Stream fileStream, 
            string? folderId = null, string? folderName = null, string? bucketName = null, string? contentType = null,
            IStoragePermission? accessControlList = null);

        /// <summary>
        /// Lists files in a folder
        /// </summary>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <param name="folderId">Optional folder ID (depending on provider)</param>
        /// <returns>List of files with name and ID</returns>
        Task<List<StorageItem>> ListStorageItems(string? bucketName = null, string? folderId = null);
        /// <summary>
        /// The result is nullable. createFolderIfNotExists defaults to true, so a plain call may
        /// create the folder; pass false to only check for it.
        /// </summary>
        Task<StorageItem?> CheckIfFolderExists(string folderName, string? folderId = null, string? bucketName = null, bool createFolderIfNotExists = true);

        /// <summary>
        /// Downloads a file from cloud storage
        /// </summary>
        /// <param name="id">File ID</param>
        /// <param name="destinationPath">Local path to save the file</param>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <returns>The downloaded item</returns>
        Task<StorageItem?> DownloadAsync(string id, string destinationPath, string? bucketName = null);

        /// <summary>
        /// Deletes a file from cloud storage
        /// </summary>
        /// <param name="fileId">File ID</param>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <returns>true if successful</returns>
        Task<bool> DeleteFileAsync(string fileId, string? bucketName = null);

        /// <summary>
        /// Adds permission to an object/file
        /// </summary>
        /// <param name="objectId">File ID</param>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <param name="permission">Permission 'reader', 'writer'</param>
        Task<string> AddPermissions(string objectId, string bucketName, IStoragePermission permission);
        /// <summary>
        /// Update and delete address an existing entry by permissionId as well as by object and
        /// bucket, while AddPermissions takes none.
        /// </summary>
        Task<string> UpdatePermissions(string objectId, string permissionId, string bucketName, IStoragePermission permission);
        Task<List<PermissionModel>> GetPermissions(string objectId, string bucketName);
        Task<string> DeletePermissions(string objectId, string permissionId, string bucketName);

        /// <summary>
        /// Generates a short-lived, signed URL that allows direct access to a specific object
        /// </summary>
        /// <param name="objectName">File ID</param>
        /// <param name="bucketName">Optional bucket/container name</param>
        /// <returns>The signed URL</returns>
        Task<string> SignedUrl(string objectName, string bucketName, TimeSpan duration, HttpMethod? method = null);
        /// <summary>
        /// The result is nullable, so callers must handle a null item. Here bucketName is optional,
        /// unlike SignedUrl and the permission methods.
        /// </summary>
        Task<StorageItem?> GetObjectAsync(string objectName, string? bucketName = null);
        Task<List<StorageItem>> ListObjectsAsync(string? preFix = null, string? bucketName = null);
        /// <summary>
        /// This takes a folder name rather than an ID, and unlike DeleteFileAsync it returns no
        /// success flag.
        /// </summary>
        Task DeleteFolderAsync(string folderName, string? bucketName = null);
    }
}
