/*
 * Composes the example host. It reads the Lingo settings and registers the notes context on
 * PostgreSQL, serving it as BaseDbContext as well. It wires the generic repository, the raw SQL
 * and contract services, the AutoMapper maps, an in-memory MassTransit bus, Quartz with its hosted
 * service, two named HTTP clients, and controllers with Newtonsoft JSON and OData. After building,
 * it creates the database schema inside a scope, then maps the controllers and runs.
 */
using MassTransit;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.NewtonsoftJson;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Zennovik.Core.Api.Services;
using Zennovik.Core.Api.Services.Schedule;
using Zennovik.Core.Business;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Business.Services;
using Zennovik.Core.Business.Services.Interfaces;
using Zennovik.Core.Component.StateMachines;
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;
using Zennovik.Core.Domain.Models.Base;
using Zennovik.Example;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var config = builder.Configuration;
// Get yields null when the Lingo section is missing, and both the singleton registration and the
// lingo client below use this value.
var lingo = config.GetSection("Lingo").Get<LingoSettings>();

services.AddDbContext<NotesContext>(o => o.UseNpgsql(config.GetConnectionString("Notes")));
// Aliasing BaseDbContext to the scoped NotesContext means Repository, RawSqlService and
// LingoTranslationJob all share the one per-scope instance.
services.AddScoped<BaseDbContext>(p => p.GetRequiredService<NotesContext>());
services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
services.AddScoped<IRawSqlService, RawSqlService>();
services.AddScoped<IContractService, ContractService>();
// ContractService builds a dictionary keyed by ContractApiKey, so a second registration with key 1
// would make its constructor throw.
services.AddSingleton(new ContractMetaData { ContractApiKey = 1, ContractModel = typeof(NoteContract), ContractProperties = ["Title"] });
services.AddSingleton<IAppSettingProvider, DBAppSettingProvider>();
services.AddSingleton<IProjectMetadata, NotesMetadata>();
services.AddSingleton(lingo);
services.AddAutoMapper(cfg =>
{
    cfg.CreateMap<NoteModel, Note>();
    cfg.CreateMap<BaseTrackerModel, Note>();
    cfg.CreateMap<Note, NoteView>();
});
services.AddMassTransit(x =>
{
    x.AddConsumers(typeof(Program).Assembly); // the stand-ins of stubs/
    x.AddRequestClient<DatabaseSync>();
    x.AddRequestClient<IRequisiteInitialize>();
    x.AddRequestClient<IInitializeJob>();
    // ConfigureEndpoints creates a receive endpoint for each consumer added above, on a transport
    // that lives only inside this process.
    x.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context));
});
services.AddQuartz();
services.AddQuartzHostedService();
services.AddSingleton<IBackgroundJobService, BackgroundJobService>();
services.AddHttpClient("statem", c => c.BaseAddress = new Uri(config["StateMachineUrl"]));
services.AddHttpClient("lingo", c => c.BaseAddress = new Uri(lingo.LingoUrl));
services.AddControllers().AddNewtonsoftJson()
    .AddOData(o => o.Select().Filter().OrderBy().Expand().Count().SetMaxTop(100)).AddODataNewtonsoftJson();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema from the model only when the database does not exist yet,
    // and it does not change an existing one.
    scope.ServiceProvider.GetRequiredService<NotesContext>().Database.EnsureCreated();
}
app.MapControllers();
app.Run();
