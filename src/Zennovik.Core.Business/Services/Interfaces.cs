/*
 * Declares the raw SQL and contract service abstractions that Program binds, as scoped services,
 * to RawSqlService and ContractService.
 */
using Zennovik.Core.Domain.Contracts;

namespace Zennovik.Core.Business.Services.Interfaces;

public interface IRawSqlService
{
    Task<T> QueryFirstOrDefaultAsync<T>(string sql, object parameters = null);
    Task<IEnumerable<T>> QueryAsync<T>(string sql, object parameters = null);
}

public interface IContractService
{
    ContractMetaData this[int contractApiKey] { get; }
    Task<T> GetModelAsync<T>(IDictionary<string, object> item, ContractBase model);
    void PublishMessage(object message);
}
