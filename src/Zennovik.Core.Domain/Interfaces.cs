/*
 * Declares the small property contracts that entities, models and messages combine: keys and
 * soft-delete flags, names with lingo keys, routing identifiers for the bus, broadcast and
 * requisite flags, project metadata, and JSON envelopes.
 */
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Enums;

namespace Zennovik.Core.Domain.Interfaces;

public interface IKey
{
    Guid Id { get; set; }
    int ConsentKey { get; set; }
}

/// <summary>
/// Repository&lt;T&gt; requires T to implement this and reads IsBin and Deleted to choose between
/// binning and removing.
/// </summary>
public interface IBaseEntity
{
    Guid Id { get; set; }
    bool IsBin { get; set; }
    bool Deleted { get; set; }
}

/// <summary>
/// LingoTranslationJob casts the loaded entity to this type to write both keys.
/// </summary>
public interface IMainBaseEntity
{
    string Name { get; set; }
    string Title { get; set; }
    int NameLingoKey { get; set; }
    int TitleLingoKey { get; set; }
}

public interface IApprobationBase
{
    bool? IsRequisite { get; set; }
}

public interface IMassTransitRoute
{
    Guid? EventId { get; set; }
    Guid? ActivityId { get; set; }
    Guid? ActionId { get; set; }
}

public interface IProposerConsentPath
{
    Guid? ProposerConsentId { get; set; }
    Guid? ProposerId { get; set; }
}

public interface ITransitRoute
{
    Guid? CorrelationId { get; set; }
    Guid? TrackingNumber { get; set; }
}

public interface IDataSynchronization
{
    bool IsBroadcast { get; set; }
}

public interface IProjectMetadata
{
    string Name { get; }
    bool PublishAppGuardData { get; }
}

public interface IMessage
{
    bool IsSuccessfullyCompleted { get; set; }
    string Message { get; set; }
}

/// <summary>An object carried as JSON with the name of its type</summary>
public interface IJsonFetch
{
    string ObjectType { get; set; }
    string Data { get; set; }
}

/// <summary>
/// JsonStore implements this, and both ObjectMapper envelope builders return a JsonStore.
/// </summary>
public interface IJsonStore : IJsonFetch
{
    MappingType MappingType { get; set; }
    DBOperationType OperationType { get; set; }
    bool ProcessPropertyTransformation { get; set; }
}

public interface IStoragePermission { }
