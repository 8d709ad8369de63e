/*
 * Expects three entries in the job data: Entity, a JSON MainBaseEntityModel; Project; and
 * EntityType, a type name that Type.GetType can resolve. It loads the tracked entity by the
 * model's Id and asks the lingo HTTP client for a key for each non-empty Name and Title. Both keys
 * are saved in one SaveChangesAsync.
 */
using System.Net.Http.Json;
using Quartz;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Common;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Api.Services.Schedule.Jobs;

/// <summary>
/// Sends the Name and Title of an entity to the Lingo service of the project and writes the keys
/// that it answers into the entity's row
/// </summary>
public class LingoTranslationJob : IJob
{
    private readonly IHttpClientFactory _http;
    private readonly BaseDbContext _context;

    public LingoTranslationJob(IHttpClientFactory http, BaseDbContext context)
    {
        _http = http;
        _context = context;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        var data = context.MergedJobDataMap;
        var model = data.GetString("Entity").Deserialize<MainBaseEntityModel>();
        var project = data.GetString("Project");
        // GetType with true throws when the name cannot be resolved, and the cast throws for a
        // type that is not an IMainBaseEntity. A missing row leaves entity null.
        var entity = (IMainBaseEntity)await _context.FindAsync(Type.GetType(data.GetString("EntityType"), true), model.Id);
        if (!Validate.IsNullOrEmpty(model.Name)) entity.NameLingoKey = await GetKey(project, model.Name);
        if (!Validate.IsNullOrEmpty(model.Title)) entity.TitleLingoKey = await GetKey(project, model.Title);
        await _context.SaveChangesAsync();
    }

    private async Task<int> GetKey(string project, string text)
    {
        // Posts the text as JSON to the project's path, relative to the client's base address, and
        // reads the response body as an integer.
        var response = await _http.CreateClient("lingo").PostAsJsonAsync(project, text);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>();
    }
}
