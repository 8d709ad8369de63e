/*
 * Declares async creation of a Google Cloud StorageClient or a storage provider, each built from
 * an owner and a JSON key.
 */
using Google.Cloud.Storage.V1;

namespace Zennovik.Core.Api.Services.CloudStorage
{
    public interface IGoogleCloudFactory
    {
        Task<StorageClient> CreateStorageClientAsync(string owner, string jsonKey);
        Task<IGoogleCloudStorageProvider> CreateGoogleStorageProvider(string owner, string jsonKey);
    }
}
