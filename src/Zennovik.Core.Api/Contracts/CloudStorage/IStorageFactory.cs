/*
 * Declares creation of an IStorageProvider from a TokenHeaderModel.
 */
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Api.Services.CloudStorage
{
    public interface IStorageFactory
    {
        IStorageProvider CreateStorageProvider(TokenHeaderModel model);
    }
}
