/*
 * Integration tests that drive the notes API's sync endpoints over HTTP, using a client from the
 * shared NotesFactory fixture, then read the note back to check the change. Send asserts 200 OK
 * before returning the body, so a test stops at its first failing step. The tests cover the
 * insert, put, patch and delete chain, a hand-built DatabaseSync, a tracking patch, and requests
 * answered with 400.
 */
using System.Net;
using Newtonsoft.Json;
using Xunit;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Example;
using static Zennovik.Core.Tests.NotesApi;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

/// <summary>MTBaseController's DatabaseSync requests, answered by the DataWorker stand-in</summary>
[Collection("notes")]
public class SyncTests
{
    private readonly NotesFactory _factory;
    private readonly HttpClient _client;

    /// <summary>
    /// xUnit passes in the factory instance shared by the "notes" collection, so its client and
    /// Published list are shared with the collection's other tests.
    /// </summary>
    public SyncTests(NotesFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    private async Task<string> Send(HttpMethod method, string uri, object body = null)
    {
        // A null body sends no content, which the DELETE call at 47 relies on.
        var response = await _client.SendAsync(new HttpRequestMessage(method, uri) { Content = body == null ? null : Json(body) });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task DbSyncInsertsUpdatesPatchesAndDeletes()
    {
        // The unique name lets the text search at 37 match exactly one note; Single throws
        // otherwise.
        var name = Unique("dbsync");
        Assert.Equal("Operation is completed", await Send(HttpMethod.Post, "api/notes/dbsync", new { Name = name }));
        // The POST answers only with a status text, so the new id is found by searching on the
        // name.
        var id = (await Read(await _client.GetAsync($"api/notes/textsearch?name={name}"))).Single()["id"];

        await Send(HttpMethod.Put, "api/notes/dbsync", new { Id = id, Name = name, Title = "put" });
        Assert.Equal("put", (string)(await _client.GetNote(id))["title"]);
        // Published is shared, so the message is matched by the note id, the update type and the
        // routing key rather than by count.
        Assert.Contains(_factory.Published, p => p.Message is DatabaseSync { OperationType: DBOperationType.Update } s && s.CorrelationId == (Guid)id && p.RoutingKey == "Note");

        // the id of the query names the note; the body carries none
        await Send(HttpMethod.Patch, $"api/notes/dbsync?id={id}", new { Name = name, Title = "patched" });
        Assert.Equal("patched", (string)(await _client.GetNote(id))["title"]);

        await Send(HttpMethod.Delete, $"api/notes/dbsync?id={id}");
        // After the delete, a GET for the id answers 204 NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync($"api/notes/{id}")).StatusCode);
    }

    [Fact]
    public async Task SyncSendsAHandWrittenRequest()
    {
        var id = Guid.NewGuid();
        // DbEntityType is an assembly-qualified type name; the chosen Id lets 63 fetch the
        // inserted note directly.
        var request = new DatabaseSync
        {
            DbEntityType = "Zennovik.Example.Note, Zennovik.Example",
            OperationType = DBOperationType.Insert,
            Entity = JsonConvert.SerializeObject(new Note { Id = id, Name = "by hand" })
        };

        Assert.Equal("Operation is completed", await Send(HttpMethod.Post, "api/notes/sync", request));
        Assert.Equal("by hand", (string)(await _client.GetNote(id))["name"]);
    }

    [Fact]
    public async Task BaseTrackPatchesTheTrackedFields()
    {
        var name = Unique("track");
        var id = (await _client.Create(new { Name = name }, name))["id"];
        var trackingNumber = Guid.NewGuid();

        Assert.Equal("Entity patch operation is completed", await Send(HttpMethod.Patch, "api/notes/basetrack", new { Id = id, TrackingNumber = trackingNumber }));

        var note = await _client.GetNote(id);
        // The unchanged name shows that fields left out of the patch body keep their values.
        Assert.Equal((trackingNumber, name), ((Guid)note["trackingNumber"], (string)note["name"]));
    }

    [Fact]
    public async Task RequestsTheWorkerCannotApplyAnswerItsError()
    {
        // The random Id matches no row, so the update affects zero rows and comes back as 400.
        var missing = await _client.PutAsync("api/notes/dbsync", Json(new { Id = Guid.NewGuid(), Name = "missing" }));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("expected to affect 1 row(s)", await missing.Content.ReadAsStringAsync());

        // The type name resolves to nothing, and the error text names the assembly.
        var unknownType = await _client.PostAsync("api/notes/sync", Json(new DatabaseSync { DbEntityType = "Nothing, Nowhere", Entity = "{}" }));
        Assert.Equal(HttpStatusCode.BadRequest, unknownType.StatusCode);
        Assert.Contains("Nowhere", await unknownType.Content.ReadAsStringAsync());
    }
}
