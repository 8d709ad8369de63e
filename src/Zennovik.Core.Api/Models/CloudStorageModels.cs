namespace Zennovik.Core.Api.Models
{
    // Named by the cloud storage and OAuth contracts, which nothing calls
    public class StorageItem { }

    public class PermissionModel { }

    public class ExternalTokenResponse { }
}

namespace Zennovik.Core.Api.Services.CloudStorage
{
    public interface IGoogleCloudStorageProvider { }
}
