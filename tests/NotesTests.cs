using System.Net;
using Xunit;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

[Collection("notes")]
public class NotesTests
{
    private readonly HttpClient _client;

    public NotesTests(NotesFactory factory)
    {
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task PostedNoteIsListed()
    {
        var response = await _client.PostAsync("api/notes", Json(new { Name = "first note" }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var list = await Read(await _client.GetAsync("api/notes"));
        Assert.Contains(list, n => (string)n["name"] == "first note");
    }
}
