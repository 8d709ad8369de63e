/*
 * Resolves IAppSettingProvider and IBackgroundJobService from the example's container and checks
 * each directly. Settings written through the provider land in the AppSettings table. Reads keep
 * the loaded value until forceRefresh or ReLoadAsync, and typed values are stored as JSON with
 * their type name. Jobs are registered in Quartz under the given name, which serves as both JobKey
 * and TriggerKey. An enqueued LingoTranslationJob runs and fills a note's Lingo key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Xunit;
using Zennovik.Core.Api.Services;
using Zennovik.Core.Api.Services.Schedule;
using Zennovik.Core.Api.Services.Schedule.Jobs;
using Zennovik.Example;
using static Zennovik.Core.Tests.NotesFactory;

namespace Zennovik.Core.Tests;

/// <summary>The settings provider and the background job service, as the example registers them</summary>
[Collection("notes")]
public class ServicesTests
{
    private readonly NotesFactory _factory;

    public ServicesTests(NotesFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task AppSettingsAreKeptInTheTable()
    {
        var settings = _factory.Services.GetRequiredService<IAppSettingProvider>();
        using var scope = _factory.Services.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<NotesContext>().AppSettings;

        // SetValue, the indexer and GetString all read the same stored string.
        settings.SetValue("greeting", "hello");
        Assert.Equal(("hello", "hello"), (settings["greeting"], settings.GetString("greeting")));

        settings["greeting"] = "hi";
        // The indexer's setter writes through to the table, as a read that bypasses tracking
        // shows.
        Assert.Equal("hi", (await table.AsNoTracking().SingleAsync(s => s.Key == "greeting")).Value);

        settings.SetValue("view", new NoteView { Name = "stored" });
        Assert.Equal("stored", settings.GetValue<NoteView>("view").Name);
        // Setting an existing key replaces its row. SingleAsync fails if a second "view" row
        // appeared.
        settings.SetValue("view", new NoteView { Name = "replaced" });
        Assert.Equal("replaced", settings.GetValue<NoteView>("view").Name);
        // Type holds the full type name and the assembly name, which is what GetValue is given to
        // rebuild the object.
        Assert.Equal("Zennovik.Example.NoteView, Zennovik.Example", (await table.SingleAsync(s => s.Key == "view")).Type);

        // ExecuteUpdateAsync changes the row behind the provider's back. GetString keeps answering
        // "hi" until forceRefresh makes it read "changed".
        await table.Where(s => s.Key == "greeting").ExecuteUpdateAsync(s => s.SetProperty(x => x.Value, "changed"));
        Assert.Equal(("hi", "changed"), (settings.GetString("greeting"), settings.GetString("greeting", forceRefresh: true)));
        await table.Where(s => s.Key == "view").ExecuteUpdateAsync(s => s.SetProperty(x => x.Value, "{\"Name\":\"reloaded\"}"));
        // ReLoadAsync reloads the values from the table, so the typed "view" also shows the edited
        // JSON.
        await settings.ReLoadAsync();
        Assert.Equal(("changed", "reloaded"), (settings["greeting"], settings.GetValue<NoteView>("view").Name));
    }

    [Fact]
    public void AppSettingsRefuseANullKeyAndDefaultAMissingOne()
    {
        var settings = _factory.Services.GetRequiredService<IAppSettingProvider>();

        // A missing key gives the type's default, null here, while a null key throws
        // ArgumentNullException.
        Assert.Null(settings.GetValue<NoteView>("missing"));
        Assert.Throws<ArgumentNullException>(() => settings.GetValue<NoteView>(null));
    }

    [Fact]
    public async Task JobsAreScheduledAndManagedByName()
    {
        var jobs = _factory.Services.GetRequiredService<IBackgroundJobService>();
        var scheduler = await _factory.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        // Each job is scheduled under a name later used as both its JobKey and its TriggerKey.
        var at = DateTimeOffset.UtcNow.AddDays(1);

        await jobs.ScheduleJobWithDelay<ActionProcessingJob>(TimeSpan.FromHours(1), new { Data = "{}" }, "delayed");
        await jobs.ScheduleJobAtSpecificTime<ActionProcessingJob>(at, null, "at");
        // Quartz cron fields begin with seconds, so "0 0 3 * * ?" fires at 03:00:00 every day.
        await jobs.ScheduleRecurringJob<LingoTranslationJob>("0 0 3 * * ?", new Dictionary<string, object> { ["Project"] = "notes" }, "nightly");

        Assert.Equal("{}", (await scheduler.GetJobDetail(new JobKey("delayed"))).JobDataMap.GetString("Data"));
        // 59 minutes instead of 60 leaves room for the time that passed since scheduling.
        Assert.True((await scheduler.GetTrigger(new TriggerKey("delayed"))).StartTimeUtc > DateTimeOffset.UtcNow.AddMinutes(59));
        // StartTimeUtc is compared within a second of the requested time.
        Assert.Equal(at, (await scheduler.GetTrigger(new TriggerKey("at"))).StartTimeUtc, TimeSpan.FromSeconds(1));
        Assert.Equal("0 0 3 * * ?", ((ICronTrigger)await scheduler.GetTrigger(new TriggerKey("nightly"))).CronExpressionString);
        Assert.Equal("notes", (await scheduler.GetJobDetail(new JobKey("nightly"))).JobDataMap.GetString("Project"));

        // Pause, Resume and Remove answer true for a scheduled name, and Quartz shows each effect
        // on the trigger or job.
        Assert.True(await jobs.PauseJob("nightly"));
        Assert.Equal(TriggerState.Paused, await scheduler.GetTriggerState(new TriggerKey("nightly")));
        Assert.True(await jobs.ResumeJob("nightly"));
        Assert.Equal(TriggerState.Normal, await scheduler.GetTriggerState(new TriggerKey("nightly")));
        Assert.True(await jobs.RemoveJob("nightly"));
        Assert.Null(await scheduler.GetJobDetail(new JobKey("nightly")));

        // The same three calls answer false for a name nothing was scheduled under.
        Assert.False(await jobs.PauseJob("nothing"));
        Assert.False(await jobs.ResumeJob("nothing"));
        Assert.False(await jobs.RemoveJob("nothing"));
    }

    [Fact]
    public async Task EnqueuedJobRunsWithItsData()
    {
        // The note is stored directly, and its Id is set once SaveChanges returns, ready for the
        // job's data.
        var note = new Note { Name = "enqueued" };
        using (var scope = _factory.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<NotesContext>();
            context.Notes.Add(note);
            await context.SaveChangesAsync();
        }

        // Entity is the note as JSON, and EntityType names its CLR type with the assembly. The
        // test expects the job to give the stored note a Lingo key for its Name.
        await _factory.Services.GetRequiredService<IBackgroundJobService>().EnqueueJob<LingoTranslationJob>(new Dictionary<string, object>
        {
            ["Entity"] = $"{{\"Id\":\"{note.Id}\",\"Name\":\"enqueued\"}}", ["EntityType"] = "Zennovik.Example.Note, Zennovik.Example", ["Project"] = "notes"
        }, "translate-enqueued");

        var client = _factory.CreateClient();
        // NotesApi is not imported statically here, so its GetNote extension is called as a static
        // method.
        var translated = await Eventually(() => NotesApi.GetNote(client, note.Id), n => (int)n["nameLingoKey"] > 0);
        Assert.True((int)translated["nameLingoKey"] > 0);
    }
}
