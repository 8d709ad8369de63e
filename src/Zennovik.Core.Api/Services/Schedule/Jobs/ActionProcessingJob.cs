/*
 * Expects a Data entry holding JSON in the job data. It reads ActionId from that JSON, loads the
 * action row through raw SQL, deserializes the row's ExtendedData into a query and runs it. Only
 * the names in FilterList are bound, taken from the same JSON values.
 */
using Quartz;
using Zennovik.Core.Business.Services.Interfaces;
using Zennovik.Core.Common;
using Zennovik.Core.Domain.Entities.StateManagement;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Api.Services.Schedule.Jobs;

/// <summary>Runs the SQL of the action named by the entity's ActionId with the entity's values as parameters</summary>
public class ActionProcessingJob : IJob
{
    private readonly IRawSqlService _sqlService;

    public ActionProcessingJob(IRawSqlService sqlService)
    {
        _sqlService = sqlService;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        var values = context.MergedJobDataMap.GetString("Data").Deserialize<Dictionary<string, object>>();
        // A missing or null ActionId leaves actionId at its default, and the lookup still runs
        // with that value.
        values.TryGetValue("ActionId", out Guid actionId);
        var action = await _sqlService.QueryFirstOrDefaultAsync<ActionCommon>("select * from \"Actions\" where \"Id\" = @Id", new { Id = actionId });
        // Stops the job when no row matched or the row has no ExtendedData.
        Validate.ThrowIfNull(action?.ExtendedData, "action");
        var queryModel = action.ExtendedData.Deserialize<SqlQueryModel>();
        await _sqlService.QueryAsync<dynamic>(queryModel.Query, queryModel.FilterList.ToDynamicParameters(values));
    }
}
