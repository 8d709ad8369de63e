/*
 * Keeps the registered contract descriptions by ContractApiKey and fills contract models from
 * loose dictionaries. The indexer throws KeyNotFoundException for an unregistered key, and
 * duplicate keys make the constructor throw.
 */
using MassTransit;
using Zennovik.Core.Business.Services.Interfaces;
using Zennovik.Core.Common;
using Zennovik.Core.Domain.Contracts;

namespace Zennovik.Core.Business.Services;

public class ContractService : IContractService
{
    private readonly Dictionary<int, ContractMetaData> _contracts;
    private readonly IPublishEndpoint _publish;

    public ContractService(IEnumerable<ContractMetaData> contracts, IPublishEndpoint publish)
    {
        _contracts = contracts.ToDictionary(c => c.ContractApiKey);
        _publish = publish;
    }

    public ContractMetaData this[int contractApiKey] => _contracts[contractApiKey];

    /// <summary>Fills the contract model from the item; the properties of ContractBase are the caller's</summary>
    public Task<T> GetModelAsync<T>(IDictionary<string, object> item, ContractBase model)
    {
        // Keys named like ContractBase properties, such as ContractApiKey or TransactionId, are
        // dropped so the caller's values survive. The other keys are applied by JSON population.
        item.Where(p => typeof(ContractBase).GetProperty(p.Key) is null)
            .ToDictionary(p => p.Key, p => p.Value)
            .ToObject(model);
        return Task.FromResult((T)(object)model);
    }

    public void PublishMessage(object message) => _publish.Publish(message).GetAwaiter().GetResult();
}
