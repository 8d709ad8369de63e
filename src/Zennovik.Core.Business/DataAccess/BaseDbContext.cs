using Microsoft.EntityFrameworkCore;
using Zennovik.Core.Domain.Entities.Common;
using Zennovik.Core.Domain.Entities.StateManagement;

namespace Zennovik.Core.Business.DataAccess;

/// <summary>The tables every application has; a derived context adds the application's entities</summary>
public class BaseDbContext : DbContext
{
    public BaseDbContext(DbContextOptions options) : base(options)
    {
    }

    public DbSet<AppSetting> AppSettings { get; set; }
    public DbSet<ActionCommon> Actions { get; set; }

    public string GetTableName(Type type) => Model.FindEntityType(type)?.GetTableName();
}
