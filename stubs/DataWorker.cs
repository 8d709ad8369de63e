// Stand-in: a small replacement of the platform's DataWorker service, which is not in this repository.
// It consumes DatabaseSync, applies the operation to the database and answers IDataBaseSyncStatus.
using MassTransit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Domain.Contracts;

namespace Zennovik.Stubs;

public class DataWorker : IConsumer<DatabaseSync>
{
    private readonly BaseDbContext _context;

    public DataWorker(BaseDbContext context)
    {
        _context = context;
    }

    public async Task Consume(ConsumeContext<DatabaseSync> context)
    {
        var sync = context.Message;
        try
        {
            var type = Type.GetType(sync.DbEntityType, true);
            switch (sync.OperationType)
            {
                case DBOperationType.Insert:
                    _context.Add(JsonConvert.DeserializeObject(sync.Entity, type));
                    break;
                case DBOperationType.Update:
                    _context.Update(JsonConvert.DeserializeObject(sync.Entity, type));
                    break;
                case DBOperationType.Delete:
                    _context.Remove(await _context.FindAsync(type, JsonConvert.DeserializeObject<Guid>(sync.Entity)));
                    break;
                case DBOperationType.Patch:
                    // the properties that Entity holds; the row is inserted when it is missing
                    var row = await _context.FindAsync(type, JObject.Parse(sync.Entity)["Id"].ToObject<Guid>());
                    if (row is null) _context.Add(JsonConvert.DeserializeObject(sync.Entity, type));
                    else JsonConvert.PopulateObject(sync.Entity, row);
                    break;
            }
            await _context.SaveChangesAsync();
            await context.RespondAsync<IDataBaseSyncStatus>(new { IsSuccessfullyCompleted = true, StatusCode = OperationStatusCode.OK, Message = "OK" });
        }
        catch (Exception ex)
        {
            await context.RespondAsync<IDataBaseSyncStatus>(new { IsSuccessfullyCompleted = false, StatusCode = OperationStatusCode.Failed, ex.GetBaseException().Message });
        }
    }
}
