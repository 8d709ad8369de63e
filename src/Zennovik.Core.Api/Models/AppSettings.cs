/*
 * Declares a class with no fields or properties, only an empty public parameterless constructor.
 */
namespace Zennovik.Core.Api.Models
{
    public class AppSettings
    {
        public AppSettings(){ }
        }
    }
