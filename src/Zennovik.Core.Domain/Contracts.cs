/*
 * Holds the bus contracts for data synchronization and for contracts. DatabaseSync extends
 * SyncInfo with the serialized entity, the operation and the type names. Its ExecuteNext lists
 * further SyncInfo targets and starts empty rather than null.
 */
namespace Zennovik.Core.Domain.Contracts;

public enum DBOperationType { Create, Insert, Update, Patch, Delete }

public enum OperationStatusCode { OK, Failed }

public enum UriType { SendEndpointProvider }

public class SyncInfo
{
    public string DbEntityType { get; set; }
    public string Uri { get; set; }
    public UriType UriType { get; set; }
    public string Parameters { get; set; }
    public bool UseRoutingKey { get; set; }
    public string RoutingKey { get; set; }
}

/// <summary>A request to the DataWorker to apply an operation on an entity of DbEntityType</summary>
public class DatabaseSync : SyncInfo
{
    public Guid CorrelationId { get; set; }
    public string Entity { get; set; }
    public DBOperationType OperationType { get; set; }
    public string ObjectType { get; set; }
    public string AltObjectType { get; set; }
    public bool ResponseRequired { get; set; }
    public List<SyncInfo> ExecuteNext { get; set; } = new();
}

public interface IDataBaseSyncStatus
{
    bool IsSuccessfullyCompleted { get; }
    OperationStatusCode StatusCode { get; }
    string Message { get; }
}

/// <summary>
/// ContractApiKey selects the ContractMetaData registration, and ContractService.GetModelAsync
/// never overwrites these three properties from an incoming item.
/// </summary>
public abstract class ContractBase
{
    public int ContractApiKey { get; set; }
    public Guid TransactionId { get; set; }
    public HashSet<ProjectInformation> ProjectInformation { get; set; }
}

public class ProjectInformation { }
