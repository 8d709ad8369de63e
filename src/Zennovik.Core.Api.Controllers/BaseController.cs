/*
 * Gives controllers a MessageStatus to fill and answer, and model-state errors serialized as JSON
 * that maps each key to its messages.
 */
using Microsoft.AspNetCore.Mvc;
using Zennovik.Core.Common;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Api.Controllers;

public abstract class BaseController : ControllerBase
{
    /// <summary>The status that the handlers fill and answer</summary>
    protected MessageStatus Message { get; } = new();

    protected string SerializedModelState => ModelState
        .ToDictionary(e => e.Key, e => e.Value.Errors.Select(x => x.ErrorMessage))
        .Serialize();
}
