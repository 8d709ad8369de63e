/*
 * Builds the entity base chain: an Id plus the IsBin and Deleted flags Repository uses to bin or
 * remove rows, then Name, Title and their integer lingo keys.
 */
using Zennovik.Core.Domain.Interfaces;

namespace Zennovik.Core.Domain;

public abstract class BaseEntity : IBaseEntity
{
    public Guid Id { get; set; }
    public bool IsBin { get; set; }
    public bool Deleted { get; set; }
}

public abstract class MainBaseEntity : BaseEntity, IMainBaseEntity
{
    public string Name { get; set; }
    public string Title { get; set; }
    public int NameLingoKey { get; set; }
    public int TitleLingoKey { get; set; }
}

public abstract class MainSubCategoryBaseEntity : MainBaseEntity
{
    public Guid? SubCategoryId { get; set; }
}
