// Stand-in: the platform's state-machine service ("statem"), which is not in this repository.
// OData GET statem/Activity and statem/ActivityVariable over the rows of statem.json, and consumers of
// IRequisiteInitialize and IInitializeJob that accept only an activity that statem.json holds.
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Query;
using Newtonsoft.Json;
using Zennovik.Core.Component.Models.StateMachine;
using Zennovik.Core.Component.StateMachines;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Stubs;

public class StatemRow
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Guid? ParentActivityId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }
    public Guid? SubCategoryId { get; set; }
    public StatemCondition ConditionConsent { get; set; }
}

public class StatemCondition
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}

public class StatemData
{
    public static readonly StatemData Rows =
        JsonConvert.DeserializeObject<StatemData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "statem.json")));

    public List<StatemRow> Activity { get; set; }
    public List<StatemRow> ActivityVariable { get; set; }

    public static bool HoldsActivity(Guid? id) => Rows.Activity.Any(a => a.Id == id);
}

[ApiController]
[Route("statem")]
[DropEmptyQueryOptions]
public class StatemController : ControllerBase
{
    [HttpGet("Activity")]
    [EnableQuery]
    public IActionResult Activity() => Ok(StatemData.Rows.Activity.AsQueryable());

    [HttpGet("ActivityVariable")]
    [EnableQuery]
    public IActionResult ActivityVariable() => Ok(StatemData.Rows.ActivityVariable.AsQueryable());
}

/// <summary>OData refuses an empty option such as "$expand=": drop them before [EnableQuery] reads the query</summary>
public class DropEmptyQueryOptionsAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var request = context.HttpContext.Request;
        request.QueryString = QueryString.Create(request.Query.Where(q => !string.IsNullOrEmpty(q.Value)));
    }

    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }
}

public class RequisiteInitializeConsumer : IConsumer<IRequisiteInitialize>
{
    public Task Consume(ConsumeContext<IRequisiteInitialize> context)
    {
        var known = StatemData.HoldsActivity(context.Message.ActivityId);
        return context.RespondAsync(new StateMachineStatus { IsSuccessfullyCompleted = known, StateMachineInstance = known });
    }
}

public class InitializeJobConsumer : IConsumer<IInitializeJob>
{
    public Task Consume(ConsumeContext<IInitializeJob> context)
    {
        var known = StatemData.HoldsActivity(context.Message.ActivityId);
        return context.RespondAsync(new RequestStatus { IsSuccessfullyCompleted = known, Message = known ? "Job initialized" : "Unknown activity" });
    }
}
