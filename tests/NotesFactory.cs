/*
 * Hosts the example program against a PostgreSQL database that is dropped before the host starts.
 * It points every HttpClient the program builds through IHttpClientFactory at the in-memory test
 * server, and records each message published on the bus. NotesCollection makes xUnit share one
 * NotesFactory among the test classes of the "notes" collection, so they share the database and
 * the Published queue, and NotesApi.Unique names keep their rows apart. Json, Read, Eventually and
 * the NotesApi extensions are the request and polling helpers the tests build on.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using MassTransit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennovik.Core.Domain.Entities.StateManagement;
using Zennovik.Example;

namespace Zennovik.Core.Tests;

/// <summary>The example program on a fresh test database, its HttpClients pointed at the test server</summary>
public class NotesFactory : WebApplicationFactory<Program>, IPublishObserver
{
    private const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=zennovik_tests;Username=postgres;Password=postgres";

    /// <summary>Every message published on the bus, with its routing key</summary>
    public ConcurrentQueue<(object Message, string RoutingKey)> Published { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Points the program's own context at the same database that CreateHost drops.
        builder.UseSetting("ConnectionStrings:Notes", ConnectionString);
        // ConfigureAll also reaches named clients. Setting the primary handler to
        // Server.CreateHandler sends the program's outgoing HTTP calls to controllers hosted in
        // this test server instead of the network. The lambda reads Server only when a client's
        // handler is built, which happens after the server exists.
        builder.ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = Server.CreateHandler())));
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        // Drops the database before the host is built, so rows from an earlier run cannot reach
        // the assertions.
        using (var context = new NotesContext(new DbContextOptionsBuilder<NotesContext>().UseNpgsql(ConnectionString).Options))
        {
            context.Database.EnsureDeleted();
        }
        var host = base.CreateHost(builder);
        // The observer can only be connected once the host exists, because IBus comes from its
        // services. Anything published before this line is not recorded.
        host.Services.GetRequiredService<IBus>().ConnectPublishObserver(this);
        return host;
    }

    public Task PostPublish<T>(PublishContext<T> context) where T : class
    {
        // When the message carries no routing key, TryGetPayload leaves routing null, so the
        // queued RoutingKey is null.
        context.TryGetPayload(out RoutingKeySendContext routing);
        Published.Enqueue((context.Message, routing?.RoutingKey));
        return Task.CompletedTask;
    }

    public Task PrePublish<T>(PublishContext<T> context) where T : class => Task.CompletedTask;

    public Task PublishFault<T>(PublishContext<T> context, Exception exception) where T : class => Task.CompletedTask;

    /// <summary>Adds a row to "Actions"</summary>
    public async Task<Guid> AddAction(string extendedData)
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<NotesContext>();
        var action = new ActionCommon { Id = Guid.NewGuid(), Name = "action", NameLingoKey = 1, ExtendedData = extendedData };
        context.Actions.Add(action);
        await context.SaveChangesAsync();
        return action.Id;
    }

    public static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// An empty body, as a 204 answer has, makes JToken.Parse throw; tests therefore check such
    /// answers by status code only.
    /// </summary>
    public static async Task<JToken> Read(HttpResponseMessage response) => JToken.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>Polls until the condition holds, for ten seconds at most</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> get, Func<T, bool> condition)
    {
        // The first read is immediate, then up to 100 retries follow 100 ms apart. If the
        // condition never holds, the last value is returned rather than an exception, so the
        // caller's assertion reports the failure.
        var value = await get();
        for (int i = 0; i < 100 && !condition(value); i++)
        {
            await Task.Delay(100);
            value = await get();
        }
        return value;
    }
}

/// <summary>Calls of api/notes that the tests share</summary>
public static class NotesApi
{
    /// <summary>
    /// Format N gives 32 hex digits without hyphens, so tests sharing the database never collide on
    /// a name.
    /// </summary>
    public static string Unique(string name) => $"{name}-{Guid.NewGuid():N}";

    /// <summary>Posts a note and reads it back by its unique name</summary>
    public static async Task<JToken> Create(this HttpClient client, object note, string name)
    {
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/notes", NotesFactory.Json(note))).StatusCode);
        // The POST answer is not read. The note is found again by name, and Single fails the test
        // unless exactly one note matches.
        return (await NotesFactory.Read(await client.GetAsync($"api/notes/textsearch?name={name}"))).Single();
    }

    public static async Task<JToken> GetNote(this HttpClient client, object id) => await NotesFactory.Read(await client.GetAsync($"api/notes/{id}"));
}

/// <summary>
/// Tests in this collection share one factory and, under xUnit, do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("notes")]
public class NotesCollection : ICollectionFixture<NotesFactory>
{
}
