/*
 * Runs Dapper queries on the context's own database connection, so they use the same connection
 * string. Dapper opens a closed connection for the query and closes it again afterwards.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Business.Services.Interfaces;

namespace Zennovik.Core.Business.Services;

/// <summary>Dapper over the connection of the context</summary>
public class RawSqlService : IRawSqlService
{
    private readonly BaseDbContext _context;

    public RawSqlService(BaseDbContext context)
    {
        _context = context;
    }

    public Task<T> QueryFirstOrDefaultAsync<T>(string sql, object parameters = null) =>
        _context.Database.GetDbConnection().QueryFirstOrDefaultAsync<T>(sql, parameters);

    public Task<IEnumerable<T>> QueryAsync<T>(string sql, object parameters = null) =>
        _context.Database.GetDbConnection().QueryAsync<T>(sql, parameters);
}
