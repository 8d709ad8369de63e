/*
 * Holds optional reader, writer and owner entries for one stored object.
 */
namespace Zennovik.Core.Api.Models;

public class StorageObjectPermission
{
    public string? Reader { get; set; }
    public string? Writer { get; set; }
    public string? Owner { get; set; }
}
