/*
 * Gives generic EF Core access to one entity set over the shared BaseDbContext. Table and
 * TextSearch hide binned rows, while GetById looks up by key whatever IsBin is. Every write saves
 * at once, so each call is its own SaveChangesAsync and also flushes anything else that the same
 * scoped context is tracking.
 */
using Microsoft.EntityFrameworkCore;
using Zennovik.Core.Domain.Interfaces;

namespace Zennovik.Core.Business.DataAccess;

public interface IRepository<T> where T : class, IBaseEntity
{
    /// <summary>The rows that are not in the bin</summary>
    IQueryable<T> Table { get; }
    T GetById(Guid id);
    Task<T> GetByIdAsync(Guid id);
    IQueryable<T> TextSearch(string name, string title);
    Task InsertAsync(T entity);
    Task InsertAsync(IEnumerable<T> entities);
    Task UpdateAsync(T entity);
    Task UpdateAsync(IEnumerable<T> entities);
    void Delete(T entity);
    Task DeleteAsync(T entity);
}

public class Repository<T> : IRepository<T> where T : class, IBaseEntity
{
    private readonly BaseDbContext _context;

    public Repository(BaseDbContext context)
    {
        _context = context;
    }

    public IQueryable<T> Table => _context.Set<T>().Where(e => !e.IsBin);

    public T GetById(Guid id) => _context.Set<T>().Find(id);

    public async Task<T> GetByIdAsync(Guid id) => await _context.Set<T>().FindAsync(id);

    /// <summary>
    /// A null argument drops its filter, so TextSearch(null, null) returns the whole of Table. Name
    /// and Title are read through EF.Property, so T must map columns with those names.
    /// </summary>
    public IQueryable<T> TextSearch(string name, string title) => Table
        .Where(e => name == null || EF.Property<string>(e, "Name").Contains(name))
        .Where(e => title == null || EF.Property<string>(e, "Title").Contains(title));

    public Task InsertAsync(T entity) => InsertAsync(new[] { entity });

    public async Task InsertAsync(IEnumerable<T> entities)
    {
        _context.Set<T>().AddRange(entities);
        await _context.SaveChangesAsync();
    }

    public Task UpdateAsync(T entity) => UpdateAsync(new[] { entity });

    public async Task UpdateAsync(IEnumerable<T> entities)
    {
        // UpdateRange marks every property as modified, so a detached entity overwrites every
        // column of its row.
        _context.Set<T>().UpdateRange(entities);
        await _context.SaveChangesAsync();
    }

    public void Delete(T entity) => DeleteAsync(entity).GetAwaiter().GetResult();

    /// <summary>Removes the row when it is marked Deleted, else moves it to the bin</summary>
    public async Task DeleteAsync(T entity)
    {
        // With Deleted false the row stays and only IsBin is written, so Table stops returning it
        // while GetById still finds it.
        if (entity.Deleted) _context.Set<T>().Remove(entity);
        else entity.IsBin = true;
        await _context.SaveChangesAsync();
    }
}
