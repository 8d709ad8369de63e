/*
 * Declares an empty settings class with no members or behavior.
 */
namespace Zennovik.Core.Api.Models
{
    public class APP_SETTINGS
    {
    }
}
