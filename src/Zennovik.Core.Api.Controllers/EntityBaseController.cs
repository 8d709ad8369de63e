/*
 * Exposes a generic REST and OData controller base that maps request models to `TEntity` through
 * AutoMapper and persists them through `IRepository<TEntity>`. Create, update and patch go through
 * the same side effects: a translation job runs when names or titles are set, and a JSON store
 * record is published over MassTransit when the model asks for broadcast. Posts of requisite
 * models first start a state machine over the "statem" HTTP client and a request client, and a
 * post succeeds only if that succeeds. Other services (raw SQL, contracts, background jobs,
 * `BaseDbContext`) are resolved from `Provider` on each call. Failures come back as `BadRequest`
 * with the exception message and are logged.
 */
using System.Collections;
using System.Net.Http.Json;
using AutoMapper;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zennovik.Component;
using Zennovik.Core.Api.Services;
using Zennovik.Core.Api.Services.Schedule;
using Zennovik.Core.Api.Services.Schedule.Jobs;
using Zennovik.Core.Business;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Business.Services.Interfaces;
using Zennovik.Core.Common;
using Zennovik.Core.Common.Extensions;
using Zennovik.Core.Common.Services;
using Zennovik.Core.Component.Models.StateMachine;
using Zennovik.Core.Component.StateMachines;
using Zennovik.Core.Domain;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Entities.JobManagement;
using Zennovik.Core.Domain.Entities.StateManagement;
using Zennovik.Core.Domain.Enums;
using Zennovik.Core.Domain.Extensions;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;
using Zennovik.Core.Domain.Models.Core;
using Zennovik.Core.Domain.Models.Google;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Zennovik.Core.Api.Controllers;

[ApiController]
public abstract class EntityBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel> : BaseController where TEntity : class, IBaseEntity
    where TCommonEntity : class, IBaseEntity
    where TPostModel : IKey
    where TPutModel : IKey
    where TPatchModel : IKey
{
    /// <summary>
    /// Set once by the derived controller's constructor and shared by every action. `Provider`
    /// resolves the services that only some actions need, so those services stay out of the
    /// constructor.
    /// </summary>
    protected readonly IRepository<TEntity> Repository;
    protected readonly IPublishEndpoint Publish;
    protected readonly IHttpClientFactory Http;
    protected readonly IServiceProvider Provider;
    protected readonly ILogger<TEntity> Logger;
    protected readonly IMapper Mapper;
    protected readonly IProjectMetadata Metadata;

    protected EntityBaseController(IRepository<TEntity> repository, ILogger<TEntity> logger, IMapper mapper,
        IProjectMetadata metadata, IPublishEndpoint publish, IHttpClientFactory http, IServiceProvider provider)
    {
        this.Repository = repository;
        this.Publish = publish;
        this.Http = http;
        Provider = provider;
        Logger = logger;
        Mapper = mapper;
        Metadata = metadata;
    }

    /// <summary>
    /// Projects the repository table to `TViewModel` without running it. `EnableQuery` then applies
    /// the client's OData options to that queryable, with expansion limited to four levels.
    /// </summary>
    [HttpGet]
    [EnableQuery(MaxExpansionDepth = 4)]
    public virtual async Task<IActionResult> Get()
    {
        return await Task.FromResult(Ok(Mapper.ProjectTo<TViewModel>(Repository.Table)));
    }

    /// <summary>
    /// Returns the stored entity itself rather than a view model; OData options run over that
    /// single object.
    /// </summary>
    [HttpGet("{id}")]
    [EnableQuery]
    public virtual async Task<IActionResult> Get(Guid id)
    {
        TEntity entity = await Repository.GetByIdAsync(id);
        return Ok(entity);
    }

    /// <summary>
    /// The repository builds the filtered queryable from the optional name and title. OData options
    /// are applied on top before the results are returned.
    /// </summary>
    [HttpGet("textsearch")]
    [EnableQuery]
    public virtual Task<IActionResult> TextSearch(string name = null, string title = null)
    {
        IQueryable<TEntity> records = Repository.TextSearch(name, title);
        return Task.FromResult<IActionResult>(Ok(records));
    }


    /// <summary>
    /// Starts a requisite state machine for a model flagged `IsRequisite`. It builds an OData
    /// filter from whichever route fields are set and loads the matching activity variables from
    /// "statem". It then sends everything as an `IRequisiteInitialize` request and returns the
    /// reply.
    /// </summary>
    private async Task<StateMachineStatus> ProcessIsRequisite(TPostModel model)
    {
        if (model is IApprobationBase { IsRequisite: not null } m && m.IsRequisite.Value)
        {
            Guid? correlationId = null;
            Guid? trackingNumber = null;

            // `separator` starts empty and becomes " and " after the first clause, so clauses join
            // without a leading operator. With ActivityId A and ProposerId P the filter is
            // "(ParentActivityId eq A or ActivityId eq A) and ProposerId eq P".
            Guid? activityId = null, eventId = null;
            var parameter = string.Empty;
            string separator = "";
            var expand = string.Empty;

            if (model is IMassTransitRoute route)
            {
                eventId = route.EventId;
                if (route.ActivityId != null)
                {
                    activityId = route.ActivityId;
                    parameter += $"{separator}(ParentActivityId eq {route.ActivityId} or ActivityId eq {route.ActivityId})";
                    separator = " and ";
                }
            }

            if (model is IProposerConsentPath proposer)
            {
                if (proposer.ProposerConsentId != null)
                {
                    parameter += $"{separator}ProposerConsentId eq {proposer.ProposerConsentId}";
                    separator = " and ";
                    // The consent condition is expanded only when the filter narrows to a proposer
                    // consent; otherwise `$expand` stays empty.
                    expand = "ConditionConsent";
                }

                if (proposer.ProposerId != null)
                {
                    parameter += $"{separator}ProposerId eq {proposer.ProposerId}";
                    separator = " and ";
                }
            }

            if (model is MainSubCategoryBaseEntity subCategory)
            {
                if (subCategory.SubCategoryId != null)
                {
                    parameter += $"{separator}SubCategoryId eq {subCategory.SubCategoryId}";
                    separator = " and ";
                }
            }

            if (model is ITransitRoute track)
            {
                correlationId = track.CorrelationId;
                trackingNumber = track.TrackingNumber;
            }

            // The shared `Message` is marked failed before throwing, so it already carries the
            // failure text. `Post` turns the exception into a `BadRequest` with that text.
            if (correlationId == null)
            {
                Message.IsSuccessfullyCompleted = false;
                Message.Message = "CorrelationId is required field";
                throw new Exception(Message.Message);
            }

            var statemClient = Http.CreateClient("statem");
            var resource = $"ActivityVariable?$filter={parameter}&$expand={expand}";
            var variables = await statemClient.GetFromJsonAsync<List<ActivityVariableCommonDto>>(resource);
            // `ActivityId` and `EventId` come only from `IMassTransitRoute`. If either is null,
            // `.Value` throws here, and the request fails before any state machine call.
            RequisiteInitializeModel requisiteInitializeModel = new()
            {
                ActivityId = activityId!.Value,
                EventId = eventId!.Value,
                CorrelationId = (Guid)correlationId,
                TrackingNumber = trackingNumber,
                ModelType = typeof(TPostModel).AssemblyQualifiedNameWithNoVersion(),
                EntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
                ModelData = model.Serialize(),
                Variables = variables,
                StateCode = StateCode.Submitted,
                IsInitial = true
            };

            var statemService = Provider.GetService<IRequestClient<IRequisiteInitialize>>();
            Response<StateMachineStatus> response = await statemService.GetResponse<StateMachineStatus>(requisiteInitializeModel);
            return response.Message;
        }

        // A model that is not flagged as requisite gets a status that is neither successful nor
        // tied to a state machine instance.
        return new StateMachineStatus
        {
            IsSuccessfullyCompleted = false, StateMachineInstance = false
        };
    }

    /// <summary>
    /// Inserts the mapped entity first; with `addJob`, it then registers a job for it. The
    /// `ActivityId` check happens after the insert, so a failed check deletes the new entity before
    /// throwing. A model that carries a `CorrelationId` returns the job initializer's status right
    /// after the job is published. In that case translation and action processing are skipped.
    /// </summary>
    protected virtual async Task<IMessage> PostData(TPostModel model, bool addJob = false)
    {
        TEntity entity = Mapper.Map<TEntity>(model);
        await Repository.InsertAsync(entity);

        if (addJob)
        {
            var statemClient = Http.CreateClient("statem");

            JobCommonModel jobModel = model.CopyProperties<JobCommonModel>();

            if (jobModel.ActivityId == null)
            {
                Message.IsSuccessfullyCompleted = false;
                Message.Message = "ActivityId is required field";
                Repository.Delete(entity);
                throw new Exception();
            }

            var resource = $"Activity?$filter=Id eq {jobModel.ActivityId}";
            List<ActivityCommonDto>? result = await statemClient.GetFromJsonAsync<List<ActivityCommonDto>>(resource);
            // Only the first activity returned for the id is used to fill in the job's activity
            // properties.
            jobModel.SetActivityProperties(result.FirstOrDefault());
            jobModel.IsMainEntity = true;
            // The job's template is its event, and the job record is flagged as the main entity of
            // type `Job` before it is published.
            jobModel.TemplateId = jobModel.EventId;
            jobModel.NodeType = NodeType.Job;

            var jsonStore = ObjectMapper.ToJsonStoreObject<JobCommon>(jobModel);
            jsonStore.MappingType = MappingType.Job;
            await Publish.Publish(jsonStore, c => c.SetRoutingKey(30200.ToString()));

            // A `CorrelationId` ties the job to a tracked instance, so the state machine is asked
            // to initialize it. `AddJob` is false because the job was already published above.
            if (model is ITransitRoute { CorrelationId: not null })
            {
                var instanceService = Provider.GetService<IRequestClient<IInitializeJob>>();
                InitializeJobModel request = jobModel.CopyProperties<InitializeJobModel>();
                request.AddJob = false;
                Response<RequestStatus> response = await instanceService.GetResponse<RequestStatus>(request);
                return response.Message;
            }
        }

        await TranslateEntity(entity);

        // Entities that name an action get that action queued as a background job after the save.
        if (entity is IMassTransitRoute { ActionId: not null })
        {
            await ExecuteAction(entity.ToJsonFetch());
        }

        return new RequestStatus
        {
            IsSuccessfullyCompleted = true, Message = "Record saved"
        };
    }

    /// <summary>
    /// Rejects invalid model state before any work. Requisite models must pass the state machine
    /// step before `PostData` runs. Broadcast publishing happens only after `PostData` reports
    /// success, so a failed insert is never broadcast.
    /// </summary>
    [HttpPost]
    public virtual async Task<IActionResult> Post([FromBody] TPostModel model, [FromQuery] bool addJob = false)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(SerializedModelState);
        }

        try
        {
            IMessage status;
            if (model is IApprobationBase { IsRequisite: true })
            {
                StateMachineStatus state = await ProcessIsRequisite(model);
                if (state.IsSuccessfullyCompleted)
                {
                    status = await PostData(model, addJob);
                }
                else
                {
                    return BadRequest(state);
                }
            }
            else
            {
                status = await PostData(model, addJob);
            }

            if (!status.IsSuccessfullyCompleted)
            {
                return BadRequest(status);
            }

            await this.PublishJsonStore(model, DBOperationType.Create);
            MessageStatus messageStatus = new()
            {
                IsSuccessfullyCompleted = true, Message = "Data is saved successfully"
            };
            return Ok(messageStatus);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Inserting data is failed for entity:TEntity and model: TPostModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Publishes only when the model implements `IDataSynchronization` with `IsBroadcast` true.
    /// Consumers are routed by the model's `ConsentKey`, and the record tells them to apply
    /// property transformation.
    /// </summary>
    private async Task PublishJsonStore<TSyncModel>(TSyncModel model, DBOperationType operationType) where TSyncModel : IKey
    {
        if (model is IDataSynchronization { IsBroadcast: true })
        {
            IJsonStore record = ObjectMapper.ToJsonStoreObject<TEntity>(model, true);
            record.OperationType = operationType;
            record.ProcessPropertyTransformation = true;
            await Publish.Publish(record, c => c.SetRoutingKey(model.ConsentKey.ToString()));
        }
    }

    /// <summary>
    /// Queues a translation job unless the entity is an `IMainBaseEntity` with both lingo keys at
    /// or below zero and both name and title empty. For example, lingo keys 0 and 0 with `Name`
    /// "Box" still queue a job, because the name is set. Non-`IMainBaseEntity` objects never queue
    /// one.
    /// </summary>
    private async Task TranslateEntity(object entity)
    {
        var jobService = Provider.GetService<IBackgroundJobService>();
        var lingoSettings = Provider.GetService<LingoSettings>();

        MainBaseEntityModel? model = entity.CopyProperties<MainBaseEntityModel>();
        if (entity is IMainBaseEntity e &&
            !(e is { NameLingoKey: <= 0, TitleLingoKey: <= 0 } && Validate.IsNullOrEmpty(e.Name) && Validate.IsNullOrEmpty(e.Title)))
        {
            // The job receives the entity as a serialized `MainBaseEntityModel` copy, the
            // versionless `TEntity` type name, and the configured lingo project.
            var input = new Dictionary<string, object>
            {
                ["Entity"] = await model.SerializeAsync(), ["EntityType"] = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(), ["Project"] = lingoSettings.LingoProjectName
            };
            await jobService.EnqueueJob<LingoTranslationJob>(input);
        }
    }

    private async Task ExecuteAction(IJsonFetch jobData)
    {
        var jobService = Provider.GetService<IBackgroundJobService>();
        await jobService.EnqueueJob<ActionProcessingJob>(jobData);
    }

    /// <summary>
    /// Loads the stored entity and maps the model onto it, then saves. Translation reruns only if
    /// the name or title changed, and the change is broadcast when the model requests it.
    /// </summary>
    [HttpPut]
    public virtual async Task<IActionResult> Put([FromBody] TPutModel model)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }

            var entity = Repository.GetById(model.Id);
            // The snapshot is taken before `Mapper.Map(model, entity)` writes into the same
            // instance. Without it, the name and title comparison below would always see equal
            // values.
            var old = entity.CopyProperties<MainBaseEntityModel>();

            var mappedEntity = Mapper.Map(model, entity);

            await Repository.UpdateAsync(mappedEntity);

            if (model is IMainBaseEntity updated && old is IMainBaseEntity previous)
            {
                if (updated.Name != previous.Name || updated.Title != previous.Title)
                {
                    await TranslateEntity(entity);
                }
            }

            await this.PublishJsonStore(model, DBOperationType.Update);
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Updating data is failed for entity:TEntity and model: TPutModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Applies a loose key/value body to an existing record. Both `Id` and `ConsentKey` are
    /// required, in PascalCase or camelCase. Only the supplied keys are written through `ToObject`.
    /// </summary>
    [HttpPut("patch")]
    public virtual async Task<IActionResult> Patch(
        [FromBody] IDictionary<string, object> model)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(SerializedModelState);
            }

            if (!model.TryGetValue("Id", out object id))
            {
                model.TryGetValue("id", out id);
            }

            if (!model.TryGetValue("ConsentKey", out object consentKey))
            {
                model.TryGetValue("consentKey", out consentKey);
            }

            if (id == null || consentKey == null)
            {
                Message.IsSuccessfullyCompleted = false;
                Message.Message = "Id and ConsentKey properties are missing.";
                return BadRequest(Message);
            }

            var entity = await Repository.GetByIdAsync(id.ToString().ConvertToGuid());

            if (entity == null)
            {
                Message.IsSuccessfullyCompleted = false;
                Message.Message = "Record not found";
                return BadRequest(Message);
            }

            model.ToObject(entity);

            await Repository.UpdateAsync(entity);

            // Translation runs whenever the body contains a `Name` or `Title` key, even if the
            // value is unchanged.
            if (model.ContainsKey("Name") || model.ContainsKey("Title"))
            {
                await TranslateEntity(entity);
            }

            // The broadcast record is built from the patch dictionary, not the whole entity, so
            // consumers receive only the changed fields. It is routed by the supplied consent key.
            if (model.TryGetValue("IsBroadcast", out object isBroadcast) && (bool)isBroadcast)
            {
                var data = ObjectMapper.ToJsonStoreObject<TEntity>(model);
                data.OperationType = DBOperationType.Patch;
                await Publish.Publish(data, c => c.SetRoutingKey(consentKey.ToString()));
            }

            return Ok("Record saved successfully");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Updating data is failed for entity:TEntity and model: TPatchModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// A missing record answers 204 rather than an error. With `permanentDelete`, the entity is
    /// flagged `IsBin` and `Deleted` before it is handed to the repository's delete.
    /// </summary>
    [HttpDelete]
    public virtual async Task<IActionResult> Delete(Guid id, bool permanentDelete = false)
    {
        try
        {
            var entity = await Repository.GetByIdAsync(id);
            if (entity == null)
            {
                return NoContent();
            }

            if (permanentDelete)
            {
                entity.IsBin = true;
                entity.Deleted = true;
            }

            await Repository.DeleteAsync(entity);
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Deletion failed for entity:TEntity");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Runs a single SQL aggregate over the entity's mapped table. The result is cast to
    /// `fieldType` and returned as the first row.
    /// </summary>
    [HttpGet("aggregate")]
    public virtual async Task<IActionResult> AggregateAsync(string aggregationFunction, string targetModelField, string fieldType)
    {
        try
        {
            IRawSqlService sqlService = Provider.GetService<IRawSqlService>();
            var dbContext = Provider.GetService<BaseDbContext>();
            var tableName = dbContext.GetTableName(typeof(TEntity));
            // The function and field must each be one word of `\w` characters. The type may be
            // several words with single spaces and an optional size, such as "double precision" or
            // "numeric(10, 2)". Anything else throws and is answered as `BadRequest`.
            if (!Regex.IsMatch(aggregationFunction, @"^\w+$") || !Regex.IsMatch(targetModelField, @"^\w+$") || !Regex.IsMatch(fieldType, @"^\w+( \w+)*(\(\d+(, ?\d+)?\))?$"))
            {
                throw new ArgumentException("aggregationFunction, targetModelField and fieldType must be plain names");
            }
            return Ok(await sqlService.QueryFirstOrDefaultAsync<object>($"select cast({aggregationFunction}(\"{targetModelField}\") as {fieldType}) from \"{tableName}\""));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            return BadRequest(ex.ToException());
        }
    }

    /// <summary>
    /// Runs a stored SQL query chosen by `ActionId` in the body. The query text and its filter list
    /// come from the action's `ExtendedData` JSON. Parameters are filled from the same body values.
    /// This action has no try/catch, so failures from the checks or queries leave the method.
    /// </summary>
    [HttpPost("query")]
    public virtual async Task<IActionResult> ExecuteQuery([FromBody] Dictionary<string, object> model)
    {
        IRawSqlService sqlService = Provider.GetService<IRawSqlService>();

        if (model.TryGetValue("ActionId", out Guid actionId))
        {
            var action = await sqlService.QueryFirstOrDefaultAsync<ActionCommon>("select * from \"Actions\" where \"Id\" = @Id", new { Id = actionId });
            // Both checks throw if the action is missing or has no `NameLingoKey`, so only a
            // missing or empty `ExtendedData` reaches the `BadRequest` below.
            Validate.ThrowIfNull(action, "action");
            Validate.ThrowIfNull(action.NameLingoKey, "action");

            if (string.IsNullOrEmpty(action.ExtendedData) || !action.NameLingoKey.HasValue)
            {
                Message.ToError();
                Message.Message = $"ExtendedData is a required field. ExtendedData is null for action id: {actionId}";
                return BadRequest(Message);
            }

            var queryModel = action.ExtendedData.Deserialize<SqlQueryModel>();
            var resultSet = await sqlService.QueryAsync<dynamic>(queryModel.Query, queryModel.FilterList.ToDynamicParameters(model));
            return Ok(resultSet);
        }

        Message.IsSuccessfullyCompleted = false;
        Message.Message = $"ActionId is required. model is missing actionId";
        return BadRequest(Message);
    }

    /// <summary>
    /// Maps every model and inserts them in one repository call. Unlike `Post`, it does no
    /// requisite check, job creation, translation or broadcast.
    /// </summary>
    [HttpPost("collection")]
    public virtual async Task<IActionResult> PostCollection(
        [FromBody] IEnumerable<TPostModel> modelCollection)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(SerializedModelState);
        }

        try
        {
            var newEntities = new List<TEntity>();


            foreach (TPostModel? model in modelCollection)
            {
                newEntities.Add(Mapper.Map<TEntity>(model));
            }

            await Repository.InsertAsync(newEntities);

            MessageStatus messageStatus = new()
            {
                IsSuccessfullyCompleted = true, Message = "Data is saved successfully"
            };
            return Ok(messageStatus);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Inserting data is failed for entity:TEntity and model: TPostModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Loads each entity by id and maps its model onto it in turn, then saves all of them in one
    /// `UpdateAsync` call. No translation or broadcast follows.
    /// </summary>
    [HttpPut("collection")]
    public virtual async Task<IActionResult> PutCollection(
        [FromBody] IEnumerable<TPatchModel> modelCollection)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(SerializedModelState);
        }

        try
        {
            var updatedEntities = new List<TEntity>();


            foreach (TPatchModel? model in modelCollection)
            {
                var entity = Repository.GetById(model.Id);
                updatedEntities.Add(Mapper.Map(model, entity));
            }

            await Repository.UpdateAsync(updatedEntities);

            MessageStatus messageStatus = new()
            {
                IsSuccessfullyCompleted = true, Message = "Data is saved successfully"
            };
            return Ok(messageStatus);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Inserting data is failed for entity:TEntity and model: TPostModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Does the same work as `PutCollection`, exposed under HTTP PATCH.
    /// </summary>
    [HttpPatch("collection")]
    public virtual async Task<IActionResult> PatchCollection(
        [FromBody] IEnumerable<TPatchModel> modelCollection)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(SerializedModelState);
        }

        try
        {
            var updatedEntities = new List<TEntity>();


            foreach (TPatchModel model in modelCollection)
            {
                var entity = Repository.GetById(model.Id);
                updatedEntities.Add(Mapper.Map(model, entity));
            }

            await Repository.UpdateAsync(updatedEntities);

            MessageStatus messageStatus = new()
            {
                IsSuccessfullyCompleted = true, Message = "Data is saved successfully"
            };
            return Ok(messageStatus);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Inserting data is failed for entity:TEntity and model: TPostModel");
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// For each item, builds one contract per contract API key and collects the service's
    /// responses. It copies each contract's declared properties onto the matching entity, saves
    /// that entity once, then publishes the collected responses. Items missing `TransactionId`,
    /// `ContractApiKeys` or `ProjectInformation` are skipped without error.
    /// </summary>
    [HttpPut("contract")]
    public async Task<IActionResult> Contract([FromBody] List<Dictionary<string, object>> model)
    {
        try
        {
            var svc = Provider.GetService<IContractService>();
            var db = Provider.GetService<BaseDbContext>();
            DbSet<TEntity> dbSet = db.Set<TEntity>();

            foreach (Dictionary<string, object> item in model)
            {
                if (item.TryGetValue("TransactionId", out object id) && item.TryGetValue("ContractApiKeys", out object keys) &&
                    item.TryGetValue("ProjectInformation", out object proj))
                {
                    var transactionId = id.ToString().ConvertToGuid();
                    // Keys are read into a `SortedSet`, so duplicates drop out and contracts run
                    // in ascending key order; "[5,2,5]" becomes 2 then 5.
                    var mappingKeys = keys.ToString().Deserialize<SortedSet<int>>();
                    var entity = await dbSet.FirstOrDefaultAsync(f => f.Id == transactionId);
                    var objList = new ArrayList();

                    foreach (int contractApiKey in mappingKeys)
                    {
                        ContractMetaData metaData = svc[contractApiKey];
                        ContractBase contract = (ContractBase)Activator.CreateInstance(metaData.ContractModel);
                        contract.ContractApiKey = contractApiKey;
                        contract.TransactionId = transactionId;
                        // The current key is written back into the shared item dictionary, so
                        // `GetModelAsync` sees the key being processed on each pass.
                        item["ContractApiKey"] = contractApiKey;
                        contract.ProjectInformation = proj.ToString().Deserialize<HashSet<ProjectInformation>>();
                        object response = await svc.GetModelAsync<object>(item, contract);
                        objList.Add(response);

                        // Responses are still collected and published when no entity matches the
                        // transaction id; only the property copy and the save are skipped.
                        if (entity != null)
                        {
                            response.CopySelectedProperties(entity, metaData.ContractProperties);
                        }
                    }

                    if (entity != null)
                    {
                        dbSet.Update(entity);
                        await db.SaveChangesAsync();
                    }

                    // Publishing is awaited, so every message for this item is handed to the
                    // service before the next item starts.
                    await Task.Run(() =>
                    {
                        foreach (object message in objList)
                        {
                            svc.PublishMessage(message);
                        }
                    });
                }
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.ToException());
        }
    }
}
