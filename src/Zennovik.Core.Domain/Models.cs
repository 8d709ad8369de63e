/*
 * Holds the plain data models: status messages, the JSON envelope that ObjectMapper builds, the
 * base entity model the lingo job reads, the SQL stored in actions, the Lingo settings bound from
 * configuration, and the base tracker models.
 */
using Zennovik.Core.Domain.Contracts;
using Zennovik.Core.Domain.Enums;
using Zennovik.Core.Domain.Interfaces;

namespace Zennovik.Core.Domain.Models
{
    public class MessageStatus : IMessage
    {
        public bool IsSuccessfullyCompleted { get; set; }
        public string Message { get; set; }
    }

    public class RequestStatus : MessageStatus { }

    public class JsonStore : IJsonStore
    {
        public string ObjectType { get; set; }
        public string Data { get; set; }
        public MappingType MappingType { get; set; }
        public DBOperationType OperationType { get; set; }
        public bool ProcessPropertyTransformation { get; set; }
    }

    /// <summary>
    /// LingoTranslationJob deserializes its Entity job data into this model and reads only Id, Name
    /// and Title.
    /// </summary>
    public class MainBaseEntityModel : IKey, IMainBaseEntity
    {
        public Guid Id { get; set; }
        public int ConsentKey { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int NameLingoKey { get; set; }
        public int TitleLingoKey { get; set; }
    }

    /// <summary>The SQL that an action keeps in its ExtendedData</summary>
    public class SqlQueryModel
    {
        public string Query { get; set; }
        /// <summary>
        /// Starts as an empty list, so JSON lacking FilterList binds no parameters.
        /// </summary>
        public List<string> FilterList { get; set; } = new();
    }

    public class LingoSettings
    {
        /// <summary>
        /// Bound from the Lingo section in Program; LingoUrl becomes the base address of the lingo
        /// client.
        /// </summary>
        public string LingoProjectName { get; set; }
        public string LingoUrl { get; set; }
    }

    public class TokenHeaderModel { }

    public class TokenRequestModel { }
}

namespace Zennovik.Core.Domain.Models.Base
{
    public class BaseModel
    {
        public Guid Id { get; set; }
    }

    public class BaseTrackerModel : BaseModel
    {
        public Guid? CorrelationId { get; set; }
        public Guid? TrackingNumber { get; set; }
    }
}

namespace Zennovik.Core.Domain.Models.Core { }

namespace Zennovik.Core.Domain.Models.Google { }

namespace Zennovik.Core.Domain.Extensions { }
