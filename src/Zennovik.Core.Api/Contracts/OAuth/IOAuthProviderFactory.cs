/*
 * Declares getting an IOAuthProvider for a given StorageProvider value.
 */
using Zennovik.Core.Domain.Enums;

namespace Zennovik.Core.Api.Services.OAuth
{
    public interface IOAuthProviderFactory
    {
        IOAuthProvider Create(StorageProvider provider);
    }
}
