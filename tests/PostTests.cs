/*
 * Checks what POST api/notes does besides saving the note: background Lingo translation, running
 * an Action's SQL, broadcast with the ConsentKey as routing key, addJob publishing a Job store
 * message and IInitializeJob, and requisite notes passing the state-machine stub before they are
 * saved. Find reads the Notes table directly, bypassing the API, so a test can see a note that
 * went to the bin or confirm that none was saved. Published messages are matched on the note's
 * unique name or correlation id, since the queue is shared by the whole collection.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zennovik.Core.Component.StateMachines;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Enums;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Example;
using static Zennovik.Core.Tests.NotesApi;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

/// <summary>What POST api/notes starts besides saving: jobs, broadcast and the state-machine flows</summary>
[Collection("notes")]
public class PostTests
{
    // an activity of stubs/statem.json
    private static readonly Guid Activity = Guid.Parse("6d1f0c3a-8a5e-4c1b-9a77-0a4f3b2e1c01");

    private readonly NotesFactory _factory;
    private readonly HttpClient _client;

    public PostTests(NotesFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    private async Task<Note> Find(string name)
    {
        // A fresh scope gives a context with nothing tracked, so each call reads the row as
        // stored. SingleOrDefault yields null when nothing was saved.
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<NotesContext>().Notes.SingleOrDefaultAsync(n => n.Name == name);
    }

    [Fact]
    public async Task PostTranslatesNameAndTitle()
    {
        var name = Unique("lingo");
        var note = await _client.Create(new { Name = name, Title = "a title" }, name);

        var translated = await Eventually(() => _client.GetNote(note["id"]), n => (int)n["nameLingoKey"] > 0 && (int)n["titleLingoKey"] > 0);

        // Name and title are different texts, and the Lingo stub numbers different texts
        // differently, so the two keys must differ.
        Assert.NotEqual((int)translated["nameLingoKey"], (int)translated["titleLingoKey"]);
    }

    [Fact]
    public async Task PostWithActionRunsItsQuery()
    {
        var name = Unique("action");
        // The action inserts an AppSettings row whose Key is the note's Name and whose Value is
        // @Title, for the note with @Id. Both are bound from the POST body through FilterList.
        var actionId = await _factory.AddAction("{\"Query\":\"insert into \\\"AppSettings\\\" (\\\"Key\\\", \\\"Value\\\") select \\\"Name\\\", @Title from \\\"Notes\\\" where \\\"Id\\\" = @Id\",\"FilterList\":[\"Id\",\"Title\"]}");

        await _client.Create(new { Name = name, Title = "written by the action", ActionId = actionId }, name);

        using var scope = _factory.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<NotesContext>().AppSettings;
        // The action runs after the POST answers, so the row is polled. AsNoTracking keeps a poll
        // from getting back an instance the context already tracks.
        var row = await Eventually(() => settings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == name), s => s != null);
        Assert.Equal("written by the action", row.Value);
    }

    [Fact]
    public async Task PostBroadcastPublishesTheNoteWithItsConsentKey()
    {
        var name = Unique("broadcast");

        await _client.Create(new { Name = name, IsBroadcast = true, ConsentKey = 7 }, name);

        // Single requires exactly one IJsonStore message carrying this note. Its routing key is
        // the ConsentKey, 7, as text.
        var (message, routingKey) = _factory.Published.Single(p => p.Message is IJsonStore s && s.Data.Contains(name));
        Assert.Equal("7", routingKey);
        Assert.Equal(DBOperationType.Create, ((IJsonStore)message).OperationType);
    }

    [Fact]
    public async Task PostWithAddJobPublishesTheJobAndInitializesIt()
    {
        var name = Unique("job");
        var correlationId = Guid.NewGuid();

        // addJob is a query-string switch, while ActivityId, EventId and CorrelationId travel in
        // the body.
        var response = await _client.PostAsync("api/notes?addJob=true", Json(new { Name = name, ActivityId = Activity, EventId = Guid.NewGuid(), CorrelationId = correlationId }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotNull(await Find(name));

        var job = _factory.Published.Single(p => p.Message is IJsonStore s && s.MappingType == MappingType.Job && s.Data.Contains(correlationId.ToString()));
        Assert.Equal("30200", job.RoutingKey);
        // ActivityName is expected to be the Name that the state-machine stub's data gives this
        // activity.
        Assert.Contains("\"ActivityName\":\"Review\"", ((IJsonStore)job.Message).Data);
        // The stub's InitializeJobConsumer accepts only activities held in statem.json, and
        // Activity is one of them.
        Assert.Contains(_factory.Published, p => p.Message is IInitializeJob i && i.ActivityId == Activity);
    }

    [Fact]
    public async Task PostWithRequisiteSavesWhenTheStateMachineAccepts()
    {
        var name = Unique("requisite");

        // A requisite note is saved only after the state-machine stub accepts its ActivityId,
        // which holds for Activity.
        var response = await _client.PostAsync("api/notes", Json(new { Name = name, IsRequisite = true, ActivityId = Activity, EventId = Guid.NewGuid(), CorrelationId = Guid.NewGuid() }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotNull(await Find(name));
    }

    [Fact]
    public async Task AddJobAndRequisiteRefuseWhatIsMissing()
    {
        var noActivity = Unique("no-activity");
        // Without ActivityId addJob answers 400, yet the note is already stored and ends in the
        // bin. The note is therefore saved before the job is checked.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsync("api/notes?addJob=true", Json(new { Name = noActivity }))).StatusCode);
        Assert.True((await Find(noActivity)).IsBin);

        var unknown = Unique("unknown-activity");
        // An unknown activity makes the stub refuse the requisite, and no row is written. The
        // check happens before saving.
        var refused = await _client.PostAsync("api/notes", Json(new { Name = unknown, IsRequisite = true, ActivityId = Guid.NewGuid(), EventId = Guid.NewGuid(), CorrelationId = Guid.NewGuid() }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Null(await Find(unknown));

        var noCorrelation = await _client.PostAsync("api/notes", Json(new { Name = "x", IsRequisite = true, ActivityId = Activity, EventId = Guid.NewGuid() }));
        Assert.Equal(HttpStatusCode.BadRequest, noCorrelation.StatusCode);
        // This refusal comes as plain text, not as JSON with a "message" field, so the raw body is
        // compared.
        Assert.Equal("CorrelationId is required field", await noCorrelation.Content.ReadAsStringAsync());
    }
}
