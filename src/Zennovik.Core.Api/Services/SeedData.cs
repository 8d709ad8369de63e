/*
 * Runs the database context's Seed routine once at host startup, as an IHostedService whose
 * StartAsync the host awaits, so host startup does not complete until seeding returns. The
 * configuration, metadata and send endpoint provider are injected and stored, but only the context
 * is used by the seeding call. Failures are logged and then rethrown so that host startup fails.
 */
using MassTransit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Domain.Interfaces;

namespace Zennovik.Core.Api.Services;

public class SeedData : IHostedService
{
    private readonly IConfiguration _configuration;
    private readonly BaseDbContext _dbContext;
    private readonly IProjectMetadata _metadata;
    private readonly ISendEndpointProvider _endpointProvider;
    private readonly ILogger<SeedData> _logger;

    public SeedData(
        IConfiguration configuration,
        BaseDbContext dbContext,
        IProjectMetadata metadata,
        ISendEndpointProvider endpointProvider,
        ILogger<SeedData> logger)
    {
        _configuration = configuration;
        _dbContext = dbContext;
        _metadata = metadata;
        _endpointProvider = endpointProvider;
        _logger = logger;
    }
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Seed background process initiated...");
            await _dbContext.Seed();
            _logger.LogInformation("Seed background process Completed...");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Seed background process crashed");
            throw;
        }
    }

    /// <summary>
    /// Seeding finishes inside StartAsync, so there is nothing left to stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
