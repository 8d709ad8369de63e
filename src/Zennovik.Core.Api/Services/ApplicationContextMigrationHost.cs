/*
 * Prepares the database when the host starts. StartAsync reads a boolean flag from configuration
 * and, only when it is true and pending migrations exist, applies them through the injected
 * context. The hypertable transformation and user-defined function steps then run on every start,
 * whether or not migrations ran. Any failure is logged and rethrown.
 */
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Common;

namespace Zennovik.Core.Api.Services
{
    public class ApplicationContextMigrationHost : IHostedService
    {
        /// <summary>
        /// Configuration key read as a boolean; GetValue returns false when the key is missing, so
        /// migrations are then skipped.
        /// </summary>
        public const string DbMigration = "DbMigration";
        private readonly IConfiguration _configuration;
        private readonly BaseDbContext _context;
        private readonly IProjectMetadata _metadata;
        private readonly ISendEndpointProvider _endpointProvider;
        private readonly ILogger<ApplicationContextMigrationHost> _logger;
        public ApplicationContextMigrationHost(IConfiguration configuration, BaseDbContext dbContext,
            IProjectMetadata metadata, ISendEndpointProvider endpointProvider,
            ILogger<ApplicationContextMigrationHost> logger)
        {
            _configuration = configuration;
            _context = dbContext;
            _metadata = metadata;
            _endpointProvider = endpointProvider;
            _logger = logger;
        }
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                var needToMigrate = _configuration.GetValue<bool>(DbMigration);
                _logger.LogInformation($"Applying migrations {_metadata.Name})...");
                _logger.LogInformation($"Seed background process initiated...");
                if (needToMigrate)
                {
                    // Pending migrations are only queried when the flag is on, and MigrateAsync
                    // runs only when that list is non-empty.
                    var pendingMigrations = await _context.Database.GetPendingMigrationsAsync(cancellationToken);
                    if (pendingMigrations.Any())
                    {
                        _logger.LogInformation($"There are pending migrations.");
                        _logger.LogInformation($"Executing migrations...");
                        await _context.Database.MigrateAsync(cancellationToken);
                        _logger.LogInformation($"Migrations are applied");

                    }
                }
                // These steps run even when migrations were skipped; TransformToHypertable is
                // awaited before AddUserDefinedFunctions runs.
                _logger.LogInformation($"Transforming normal tables to Hypertables.");
                await _context.TransformToHypertable();
                _context.AddUserDefinedFunctions();
                _logger.LogInformation($"ApplicationContextMigration background process Completed...");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ApplicationContextMigration background process crashed");
                // Rethrowing makes StartAsync fail instead of letting startup continue as if the
                // database were ready.
                throw;
            }
        }

        /// <summary>
        /// Shutdown has nothing to undo, so this completes at once.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
