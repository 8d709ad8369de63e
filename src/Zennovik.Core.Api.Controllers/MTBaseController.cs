/*
 * Exposes HTTP endpoints that turn create, update, patch and delete requests into DatabaseSync
 * messages and send them over MassTransit as requests, waiting for an IDataBaseSyncStatus reply
 * rather than writing to the repository directly. The protected Configure methods build each
 * message: they map the model to TEntity, serialize it to JSON, record type names and the routing
 * key of TEntity, and, except ConfigureEntity, append one follow-up SyncInfo step aimed at the
 * exchange and queue of TCommonEntity. Each action then calls its Configure method, sets the
 * routing key on the outgoing send, and maps the reply to 200 or 400. Update and patch load the
 * stored entity first so the model is mapped over its current values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zennovik.Core.Api.Configurations;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Common;
using Zennovik.Core.Domain;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;
using Zennovik.Core.Business;
using Zennovik.Core.Domain.Models.Base;
using System.Net.Http;

namespace Zennovik.Core.Api.Controllers;

/// <summary>
/// TEntity is the entity that is serialized into the message, while TCommonEntity only supplies the
/// target of the follow-up step and the AltObjectType name.
/// </summary>
[ApiController]
public abstract class MTBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel> :
    EntityBaseController<TEntity, TCommonEntity, TPostModel, TPutModel, TPatchModel, TViewModel>
    where TEntity : class, IBaseEntity
    where TCommonEntity : class, IBaseEntity
    where TPostModel : IKey
    where TPutModel : IKey
    where TPatchModel : IKey
{
    /// <summary>
    /// Shared by every action; all sends from this controller go through this one request client,
    /// so its configured destination applies whenever a send does not override it.
    /// </summary>
    protected readonly IRequestClient<DatabaseSync> RequestClient;

    public MTBaseController(IRepository<TEntity> repository, ILogger<TEntity> logger, IMapper mapper,
        IRequestClient<DatabaseSync> requestClient, IProjectMetadata metadata, IPublishEndpoint publish, IHttpClientFactory http, IServiceProvider provider)
        : base(repository, logger, mapper, metadata, publish, http, provider)
    {
        RequestClient = requestClient;
    }

    /// <summary>
    /// Virtual so a derived controller can route to a different key; every Configure method copies
    /// this value into the message.
    /// </summary>
    public virtual string RoutingKey 
    { 
        get => typeof(TEntity).GetRoutingKey();
    }
    /// <summary>
    /// Describes the next hop as a send endpoint: the exchange name of ctype is the Uri and the
    /// query string binds a durable direct exchange to the queue of ctype. The routing key is
    /// filled in, but UseRoutingKey is false.
    /// </summary>
    private SyncInfo GetDefaultSyncInfo(Type ctype)
    {
        return new SyncInfo
        {
            DbEntityType = ctype.AssemblyQualifiedNameWithNoVersion(),
            Uri = ctype.GetExchangeName(),
            UriType = UriType.SendEndpointProvider,
            Parameters = $"bind=true&type=direct&durable=true&queue={ctype.GetQueueName()}",
            UseRoutingKey = false,
            RoutingKey = ctype.GetRoutingKey()
        };
    }
    /// <summary>
    /// Builds an Insert message; the id is assigned before mapping, so the mapped entity, the
    /// serialized JSON and CorrelationId all carry the same id.
    /// </summary>
    protected virtual Task<DatabaseSync> ConfigurePost(TPostModel model)
    {
        // auto generate the id if the model does not contain it
        if (model.Id == Guid.Empty) model.Id = NewId.NextSequentialGuid();

        // The mapped entity exists only to be serialized into the message; nothing is saved here.
        var entity = Mapper.Map<TEntity>(model);

        var ctype = typeof(TCommonEntity);
        var dtype = typeof(TEntity);

        // DbEntityType and ObjectType both name TEntity, while AltObjectType names TCommonEntity,
        // so the consumer can tell which type to deserialize and which type it mirrors.
        var dbSyncEntity = new DatabaseSync()
        {
            CorrelationId = model.Id,
            DbEntityType = dtype.AssemblyQualifiedNameWithNoVersion(),
            Entity = entity.ToJson(),
            OperationType = DBOperationType.Insert,
            ObjectType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            AltObjectType = ctype.AssemblyQualifiedNameWithNoVersion(),
            ResponseRequired = true,
            RoutingKey = RoutingKey
        };

        var syncInfo = GetDefaultSyncInfo(ctype);

        // The message gets exactly one follow-up step, targeting TCommonEntity.
        dbSyncEntity.ExecuteNext.Add(syncInfo);

        return Task.FromResult(dbSyncEntity);
    }
    /// <summary>
    /// Builds an Update message; the model is mapped onto the entity loaded by id, so properties
    /// the mapping leaves untouched keep their stored values.
    /// </summary>
    protected virtual Task<DatabaseSync> ConfigurePut(TPutModel model)
    {
        var ctype = typeof(TCommonEntity);
        // The ! only silences the compiler's nullable warning and adds no runtime check.
        var entity = Mapper.Map(model, Repository.GetById(model.Id)!);
        var dbSyncEntity = new DatabaseSync()
        {
            CorrelationId = model.Id,
            DbEntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            Entity = entity.ToJson(),
            OperationType = DBOperationType.Update,
            ObjectType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            AltObjectType = ctype.AssemblyQualifiedNameWithNoVersion(),
            ResponseRequired = true,
            RoutingKey = RoutingKey
        };
        var syncInfo = GetDefaultSyncInfo(ctype);
        dbSyncEntity.ExecuteNext.Add(syncInfo);

        return Task.FromResult(dbSyncEntity);
    }
    /// <summary>
    /// Same as ConfigurePut, except that a non-empty id argument replaces model.Id first.
    /// </summary>
    protected virtual Task<DatabaseSync> ConfigurePatch(Guid id, TPatchModel model)
    {
        var ctype = typeof(TCommonEntity);
        // For example, with id X and model.Id Y the entity loaded and sent is X; with an empty id,
        // Y is used.
        if (id != Guid.Empty) model.Id = id;
        var entity = Mapper.Map(model, Repository.GetById(model.Id)!);
        var dbSyncEntity = new DatabaseSync()
        {
            CorrelationId = model.Id,
            DbEntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            Entity = entity.ToJson(),
            OperationType = DBOperationType.Update,
            ObjectType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            AltObjectType = ctype.AssemblyQualifiedNameWithNoVersion(),
            ResponseRequired = true,
            RoutingKey = RoutingKey
        };
        var syncInfo = GetDefaultSyncInfo(ctype);

        dbSyncEntity.ExecuteNext.Add(syncInfo);

        return Task.FromResult(dbSyncEntity);

    }
    /// <summary>
    /// Builds a Delete message that carries only the id: Entity is the id serialized to JSON and
    /// ObjectType names Guid rather than TEntity.
    /// </summary>
    protected virtual Task<DatabaseSync> ConfigureDelete(Guid id)
    {
        var ctype = typeof(TCommonEntity);

        var dbSyncEntity = new DatabaseSync()
        {
            CorrelationId = id,
            DbEntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            Entity = id.ToJson(),
            OperationType = DBOperationType.Delete,
            ObjectType = typeof(Guid).AssemblyQualifiedNameWithNoVersion(),
            AltObjectType = ctype.AssemblyQualifiedNameWithNoVersion(),
            ResponseRequired = true,
            RoutingKey = RoutingKey
        };

        var syncInfo = GetDefaultSyncInfo(ctype);

        dbSyncEntity.ExecuteNext.Add(syncInfo);
        return Task.FromResult(dbSyncEntity);
    }

    /// <summary>
    /// Forwards a caller-built DatabaseSync as it is, so the caller controls every field, including
    /// RoutingKey and Uri.
    /// </summary>
    [HttpPost("sync")]
    public virtual async Task<IActionResult> PostSync([FromBody] DatabaseSync model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(SerializedModelState);

            var response = await RequestClient.GetResponse<IDataBaseSyncStatus>(model, ctx =>
            {
                // The callback runs on the outgoing send; a non-empty RoutingKey is applied, and a
                // non-empty Uri becomes the destination address, overriding the client's default
                // target.
                ctx.UseExecute(x => 
                {
                    if(!string.IsNullOrEmpty(model.RoutingKey)) 
                        x.SetRoutingKey(model.RoutingKey);
                    if(!string.IsNullOrEmpty(model.Uri))
                       x.DestinationAddress = new Uri(model.Uri);
                });
            });

            // Success needs both the completion flag and an OK status code; a completed reply with
            // any other code still yields 400 with the reply's message text.
            if (response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK)
            {

                return Ok("Operation is completed");
            }
            else
            {
                return BadRequest(response.Message.Message);
            }

        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Insert operation is failed for entity:{nameof(TEntity)} and model: {nameof(TPutModel)}");
            return BadRequest(ex);
        }
    }
    /// <summary>
    /// Insert endpoint: ConfigurePost fills in the id if it is empty and builds the message, which
    /// is then sent like PostSync.
    /// </summary>
    [HttpPost("dbsync")]
    public virtual async Task<IActionResult> PostDbSync([FromBody] TPostModel model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(SerializedModelState);

            var dbSyncEntity = await ConfigurePost(model);


            var response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity, ctx =>
            {
                ctx.UseExecute(x => 
                {
                    if(!string.IsNullOrEmpty(dbSyncEntity.RoutingKey)) 
                        x.SetRoutingKey(dbSyncEntity.RoutingKey);
                    // ConfigurePost does not assign Uri, so this branch changes the destination
                    // only if the value is already non-empty.
                    if(!string.IsNullOrEmpty(dbSyncEntity.Uri))
                       x.DestinationAddress = new Uri(dbSyncEntity.Uri);
                });
            });

            if (response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK)
            {

                return Ok("Operation is completed");
            }
            else
            {
                return BadRequest(response.Message.Message);
            }

        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Insert operation is failed for entity:{nameof(TEntity)} and model: {nameof(TPutModel)}");
            return BadRequest(ex);
        }
    }

    /// <summary>
    /// Update endpoint; unlike the sync endpoints it applies only the routing key and never a
    /// destination Uri.
    /// </summary>
    [HttpPut("dbsync")]
    public virtual async Task<IActionResult> PutDbSync([FromBody] TPutModel model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(SerializedModelState);
            var dbSyncEntity = await ConfigurePut(model);

            Response<IDataBaseSyncStatus> response;

            // With an empty routing key the message is sent without a send callback, using the
            // client's default routing.
            if (!string.IsNullOrEmpty(dbSyncEntity.RoutingKey))
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity, ctx =>
                        {
                            ctx.UseExecute(x => x.SetRoutingKey(dbSyncEntity.RoutingKey));
                        });
            else
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity);


            return response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK
                ? Ok("Operation is completed")
                : BadRequest(response.Message.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Update operation is failed for entity:{nameof(TEntity)} and model: {nameof(TPutModel)}");
            return BadRequest(ex);
        }
    }

    /// <summary>
    /// The id parameter has no binding attribute, so the framework's default binding decides where
    /// it comes from; an empty id leaves the model's own id in place.
    /// </summary>
    [HttpPatch("dbsync")]
    public virtual async Task<IActionResult> PatchDbSync(Guid id, [FromBody] TPatchModel model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(SerializedModelState);
            var dbSyncEntity = await ConfigurePatch(id, model);

            Response<IDataBaseSyncStatus> response;

            if (!string.IsNullOrEmpty(dbSyncEntity.RoutingKey))
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity, ctx =>
                        {
                            ctx.UseExecute(x => x.SetRoutingKey(dbSyncEntity.RoutingKey));
                        });
            else
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity);


            return response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK
                ? Ok("Operation is completed")
                : BadRequest(response.Message.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Patch operation is failed for entity:{nameof(TEntity)} and model: {nameof(TPutModel)}");
            return BadRequest(ex);
        }
    }

    /// <summary>
    /// Takes only an id and does no model-state check before building the delete message.
    /// </summary>
    [HttpDelete("dbsync")]
    public virtual async Task<IActionResult> DeleteDbSync(Guid id)
    {
        try
        {
            var dbSyncEntity = await ConfigureDelete(id);

            Response<IDataBaseSyncStatus> response;

            if (!string.IsNullOrEmpty(dbSyncEntity.RoutingKey))
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity, ctx =>
                        {
                            ctx.UseExecute(x => x.SetRoutingKey(dbSyncEntity.RoutingKey));
                        });
            else
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity);


            return response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK
                ? Ok("Operation is completed")
                : BadRequest(response.Message.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Delete operation is failed for entity:{nameof(TEntity)} and model: {nameof(TPutModel)}");
            return BadRequest(ex);
        }
    }


    /// <summary>
    /// Creates the database synchronization object presentation for BaseEntry and its inherites entries
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <param name="model"></param>
    /// <returns></returns>
    protected virtual Task<DatabaseSync> ConfigureEntity<TModel>(TModel model) where TModel: BaseModel
    {
        // auto generate the id if the model does not contain it
        if (model.Id == Guid.Empty) model.Id = NewId.NextSequentialGuid();

        // The model is mapped to a new TEntity rather than onto a stored one, so the message
        // carries only what the model maps.
        var entity = Mapper.Map<TEntity>(model);

        var dbSyncEntity = new DatabaseSync()
        {
            CorrelationId = model.Id,
            DbEntityType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            Entity = entity.ToJson(),
            OperationType = DBOperationType.Patch,
            ObjectType = typeof(TEntity).AssemblyQualifiedNameWithNoVersion(),
            ResponseRequired = true,
            RoutingKey = RoutingKey
        };

        return Task.FromResult(dbSyncEntity);
    }


    /// <summary>
    /// Accepts a BaseTrackerModel whatever TPostModel is, so every derived controller gets this
    /// endpoint.
    /// </summary>
    [HttpPatch("basetrack")]
    public virtual async Task<IActionResult> PatchEntity([FromBody] BaseTrackerModel model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(SerializedModelState);
            // An empty model id is replaced by a new sequential id inside ConfigureEntity.
            var dbSyncEntity = await ConfigureEntity(model); // auto generated meaning the entity will be mapped to the BaseEntry from DataWorker

            Response<IDataBaseSyncStatus> response;

            if (!string.IsNullOrEmpty(dbSyncEntity.RoutingKey))
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity, ctx =>
                        {
                            ctx.UseExecute(x => x.SetRoutingKey(dbSyncEntity.RoutingKey));
                        });
            else
                response = await RequestClient.GetResponse<IDataBaseSyncStatus>(dbSyncEntity);


            // Same success rule as the other endpoints, with its own success text.
            return response.Message.IsSuccessfullyCompleted && response.Message.StatusCode == OperationStatusCode.OK
                ? Ok("Entity patch operation is completed")
                : BadRequest(response.Message.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Patch entity operation is failed for entity:{nameof(TEntity)} and model: {nameof(BaseTrackerModel)}");
            return BadRequest(ex);
        }
    }
}
