/*
 * Puts three contract items to api/notes/contract and checks two outcomes: the note named by a
 * TransactionId takes the item's Title, and NoteContract messages reach the bus, as
 * NotesFactory.Published records them. Messages are picked out by TransactionId and Title because
 * Published holds everything the shared test host has published.
 */
using System.Net;
using Xunit;
using Zennovik.Example;
using static Zennovik.Core.Tests.NotesApi;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

[Collection("notes")]
public class ContractTests
{
    private readonly NotesFactory _factory;
    private readonly HttpClient _client;

    public ContractTests(NotesFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task ContractIsCopiedIntoTheNoteAndPublished()
    {
        var name = Unique("contract");
        var id = (Guid)(await _client.Create(new { Name = name }, name))["id"];
        var noNote = Guid.NewGuid();
        // One item matches the new note, one has no TransactionId, and one names a Guid that no
        // note has. The test expects the third to be published even though no note takes its
        // Title, and expects the second not to be published.
        var items = new object[]
        {
            new { TransactionId = id, ContractApiKeys = "[1]", ProjectInformation = "[{}]", Title = "signed" },
            new { ContractApiKeys = "[1]", ProjectInformation = "[{}]", Title = "skipped" },
            new { TransactionId = noNote, ContractApiKeys = "[1]", ProjectInformation = "[{}]", Title = "nobody's" }
        };

        Assert.Equal(HttpStatusCode.OK, (await _client.PutAsync("api/notes/contract", Json(items))).StatusCode);

        Assert.Equal("signed", (string)(await _client.GetNote(id))["title"]);
        var published = _factory.Published.Select(p => p.Message).OfType<NoteContract>().ToList();
        // ContractApiKeys is a JSON array held in a string; "[1]" is expected to come out as
        // ContractApiKey 1 on the published contract.
        Assert.Contains(published, c => c.TransactionId == id && c.ContractApiKey == 1 && c.Title == "signed");
        Assert.Contains(published, c => c.TransactionId == noNote);
        Assert.DoesNotContain(published, c => c.Title == "skipped");
    }
}
