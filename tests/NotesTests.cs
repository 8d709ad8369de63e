/*
 * Drives api/notes over HTTP: OData listing, get by id, text search, full and partial updates with
 * their refusals, soft then permanent delete, bulk collection calls, aggregates and the SQL of an
 * Action row. The database is shared with the other classes of the collection. Each test therefore
 * works on Unique names and filters by them, except where a plain Contains tolerates foreign rows.
 * The aggregates are the exception: they are compared against the whole table read through
 * NotesContext.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennovik.Example;
using static Zennovik.Core.Tests.NotesApi;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

/// <summary>The handlers of EntityBaseController, through the example's api/notes</summary>
[Collection("notes")]
public class NotesTests
{
    private readonly NotesFactory _factory;
    private readonly HttpClient _client;

    public NotesTests(NotesFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task PostedNoteIsListed()
    {
        // "first note" is not unique; Contains still holds when other rows exist.
        var response = await _client.PostAsync("api/notes", Json(new { Name = "first note" }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var list = await Read(await _client.GetAsync("api/notes"));
        Assert.Contains(list, n => (string)n["name"] == "first note");
    }

    [Fact]
    public async Task ListAppliesODataOptionsToTheViewModel()
    {
        var tag = Unique("list");
        foreach (var suffix in new[] { "a", "b", "c" })
            await _client.Create(new { Name = $"{tag}-{suffix}" }, $"{tag}-{suffix}");

        // The filter keeps the three tagged notes minus "-c", and Name desc orders them b before
        // a. OData names the model property Name, while the JSON answer uses camelCase.
        var list = await Read(await _client.GetAsync($"api/notes?$filter=startswith(Name,'{tag}') and Name ne '{tag}-c'&$orderby=Name desc"));

        Assert.Equal(new[] { $"{tag}-b", $"{tag}-a" }, list.Select(n => (string)n["name"]));
        // The list answer is the reduced view, with exactly id, name and title in this order. A
        // single GET returns more fields, such as nameLingoKey and isBin.
        Assert.Equal(new[] { "id", "name", "title" }, ((JObject)list[0]).Properties().Select(p => p.Name));
        // $top=1 caps the three tagged matches to one.
        Assert.Single(await Read(await _client.GetAsync($"api/notes?$filter=startswith(Name,'{tag}')&$top=1")));
    }

    [Fact]
    public async Task GetReturnsOneNote()
    {
        var name = Unique("one");
        var note = await _client.Create(new { Name = name }, name);

        Assert.Equal(name, (string)(await _client.GetNote(note["id"]))["name"]);
    }

    [Fact]
    public async Task TextSearchFindsByNameAndByTitle()
    {
        var name = Unique("search");
        var title = Unique("title");
        await _client.Create(new { Name = name, Title = title }, name);

        // title[..12] is "title-" plus six hex digits, so the search matches on part of the title.
        // Single takes a predicate because another note might share that prefix.
        Assert.Equal(name, (string)(await Read(await _client.GetAsync($"api/notes/textsearch?title={title[..12]}"))).Single(n => (string)n["title"] == title)["name"]);
        // With both name and title given, a wrong title empties the result, so the criteria must
        // all match.
        Assert.Empty(await Read(await _client.GetAsync($"api/notes/textsearch?name={name}&title=other")));
    }

    [Fact]
    public async Task PutUpdatesAndTranslatesAgain()
    {
        var name = Unique("put");
        var note = await _client.Create(new { Name = name }, name);
        // Translation runs after the POST answers, so the note is polled until its name has a
        // Lingo key.
        var key = (int)(await Eventually(() => _client.GetNote(note["id"]), n => (int)n["nameLingoKey"] > 0))["nameLingoKey"];

        var response = await _client.PutAsync("api/notes", Json(new { Id = note["id"], Name = name + "-2", Title = "t" }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The title had no text before the PUT, so waiting for both keys waits for the translation
        // started by the PUT.
        var updated = await Eventually(() => _client.GetNote(note["id"]), n => (int)n["nameLingoKey"] > 0 && (int)n["titleLingoKey"] > 0);
        Assert.Equal(name + "-2", (string)updated["name"]);
        // The Lingo stub gives a new text a new number, so "name-2" must get a key that is neither
        // 0 nor the one its old name had.
        Assert.DoesNotContain((int)updated["nameLingoKey"], new[] { 0, key });
    }

    [Fact]
    public async Task PatchChangesOnlyTheNamedProperties()
    {
        var name = Unique("patch");
        var note = await _client.Create(new { Name = name, Title = "before" }, name);

        // The body names Id, ConsentKey and Title only, so Name must stay as created.
        var response = await _client.PutAsync("api/notes/patch", Json(new { Id = note["id"], ConsentKey = 3, Title = "t" }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var patched = await _client.GetNote(note["id"]);
        Assert.Equal((name, "t"), ((string)patched["name"], (string)patched["title"]));
    }

    [Fact]
    public async Task PatchRefusesMissingKeysAndUnknownIds()
    {
        // Without Id and ConsentKey the answer is 400, with the reason in the JSON "message"
        // field.
        var missing = await _client.PutAsync("api/notes/patch", Json(new { Title = "t" }));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("Id and ConsentKey properties are missing.", (string)(await Read(missing))["message"]);

        // A well-formed key naming no row is also answered with 400, not 404.
        var unknown = await _client.PutAsync("api/notes/patch", Json(new { Id = Guid.NewGuid(), ConsentKey = 3 }));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Record not found", (string)(await Read(unknown))["message"]);
    }

    [Fact]
    public async Task DeleteMovesToTheBinThenRemoves()
    {
        var name = Unique("delete");
        var id = (await _client.Create(new { Name = name }, name))["id"];

        // The first DELETE only sets isBin. The note stays readable by id but drops out of the
        // list.
        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"api/notes?id={id}")).StatusCode);
        Assert.True((bool)(await _client.GetNote(id))["isBin"]);
        Assert.Empty(await Read(await _client.GetAsync($"api/notes?$filter=Name eq '{name}'")));

        // permanentDelete=true removes the row, and a GET of its id then answers 204 with no body
        // rather than 404.
        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"api/notes?id={id}&permanentDelete=true")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync($"api/notes/{id}")).StatusCode);
    }

    [Fact]
    public async Task CollectionsInsertAndUpdateAll()
    {
        var tag = Unique("collection");
        // Both names contain the tag, so textsearch by the tag is expected to find exactly these
        // two.
        Assert.Equal(HttpStatusCode.OK, (await _client.PostAsync("api/notes/collection", Json(new[] { new { Name = tag + "-1" }, new { Name = tag + "-2" } }))).StatusCode);
        var notes = await Read(await _client.GetAsync($"api/notes/textsearch?name={tag}"));
        Assert.Equal(2, notes.Count());

        // PUT and then PATCH each set every Title to the method name, "PUT" or "PATCH". The PATCH
        // pass therefore shows that it overwrote what PUT wrote. Name is sent along so that
        // neither call blanks it.
        foreach (var method in new[] { HttpMethod.Put, HttpMethod.Patch })
        {
            var body = notes.Select(n => new { Id = n["id"], Name = n["name"], Title = method.Method });
            var response = await _client.SendAsync(new HttpRequestMessage(method, "api/notes/collection") { Content = Json(body) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.All(await Read(await _client.GetAsync($"api/notes/textsearch?name={tag}")), n => Assert.Equal(method.Method, (string)n["title"]));
        }
    }

    [Fact]
    public async Task AggregateIsComputedByTheDatabase()
    {
        var name = Unique("aggregate");
        await _client.Create(new { Name = name }, name);
        using var scope = _factory.Services.CreateScope();
        var notes = scope.ServiceProvider.GetRequiredService<NotesContext>().Notes;

        // The answer holds one property named after the function, "count" or "sum", read here as
        // an int because fieldType is int.
        var count = await Read(await _client.GetAsync("api/notes/aggregate?aggregationFunction=count&targetModelField=Id&fieldType=int"));
        var sum = await Read(await _client.GetAsync("api/notes/aggregate?aggregationFunction=sum&targetModelField=NameLingoKey&fieldType=int"));

        // The expected values come from EF over the same table, so rows of other tests count on
        // both sides.
        Assert.Equal(await notes.CountAsync(), (int)count["count"]);
        Assert.Equal(await notes.SumAsync(n => n.NameLingoKey), (int)sum["sum"]);
    }

    [Fact]
    public async Task QueryRunsTheSqlOfTheAction()
    {
        var name = Unique("query");
        await _client.Create(new { Name = name }, name);
        // Once through C# and once through JSON, the escapes leave double-quoted identifiers in
        // the SQL, which PostgreSQL needs for mixed-case names. FilterList names the body
        // properties that are bound as SQL parameters, here @Name.
        var actionId = await _factory.AddAction("{\"Query\":\"select \\\"Name\\\" from \\\"Notes\\\" where \\\"Name\\\" = @Name\",\"FilterList\":[\"Name\"]}");

        // The body carries ActionId next to the values that FilterList names.
        var rows = await Read(await _client.PostAsync("api/notes/query", Json(new { ActionId = actionId, Name = name })));

        // Rows come back keyed by the SQL column name, "Name", not in camelCase.
        Assert.Equal(name, (string)rows.Single()["Name"]);
    }

    [Fact]
    public async Task QueryRefusesMissingActionOrExtendedData()
    {
        // StartsWith is used because both messages may continue past the checked words.
        var noAction = await _client.PostAsync("api/notes/query", Json(new { Name = "x" }));
        Assert.Equal(HttpStatusCode.BadRequest, noAction.StatusCode);
        Assert.StartsWith("ActionId is required", (string)(await Read(noAction))["message"]);

        // AddAction(null) stores an Action whose ExtendedData is null.
        var noData = await _client.PostAsync("api/notes/query", Json(new { ActionId = await _factory.AddAction(null) }));
        Assert.Equal(HttpStatusCode.BadRequest, noData.StatusCode);
        Assert.StartsWith("ExtendedData is a required field", (string)(await Read(noData))["message"]);
    }
}
