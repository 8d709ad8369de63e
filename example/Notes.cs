/*
 * Defines the note entity of the example and every type the generic base controller needs around
 * it: the stored entity, the input model with its routing and flag fields, the view returned to
 * callers, a contract carrying a title, the EF Core context that exposes the notes table, and the
 * project metadata. The controller at api/notes passes all its injected services straight to
 * MTBaseController. That base is closed over Note for both entity types, NoteModel for all three
 * input models and NoteView as the output.
 */
using AutoMapper;
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zennovik.Core.Api.Controllers;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Domain;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Example;

/// <summary>
/// Carries the same routing identifiers as NoteModel, so the NoteModel-to-Note map in Program
/// copies them by name.
/// </summary>
public class Note : MainBaseEntity, IMassTransitRoute, ITransitRoute
{
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
}

/// <summary>The model of POST, PUT and PATCH</summary>
public class NoteModel : MainBaseEntityModel, IApprobationBase, IMassTransitRoute, ITransitRoute, IDataSynchronization
{
    public bool? IsRequisite { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? TrackingNumber { get; set; }
    public bool IsBroadcast { get; set; }
}

/// <summary>
/// Only Id, Name and Title are exposed, and the Note-to-NoteView map in Program fills them by
/// matching names.
/// </summary>
public class NoteView
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
}

/// <summary>The one contract of the example: it copies its Title into the note</summary>
public class NoteContract : ContractBase
{
    public string Title { get; set; }
}

public class NotesContext : BaseDbContext
{
    public NotesContext(DbContextOptions<NotesContext> options) : base(options)
    {
    }

    public DbSet<Note> Notes { get; set; }
}

public class NotesMetadata : IProjectMetadata
{
    /// <summary>
    /// Program registers this as the IProjectMetadata singleton, and the controller base receives
    /// it through that registration.
    /// </summary>
    public string Name => "notes";
    public bool PublishAppGuardData => false;
}

[Route("api/notes")]
public class NotesController : MTBaseController<Note, Note, NoteModel, NoteModel, NoteModel, NoteView>
{
    public NotesController(IRepository<Note> repository, ILogger<Note> logger, IMapper mapper, IRequestClient<DatabaseSync> requestClient,
        IProjectMetadata metadata, IPublishEndpoint publish, IHttpClientFactory http, IServiceProvider provider)
        : base(repository, logger, mapper, requestClient, metadata, publish, http, provider)
    {
    }
}
