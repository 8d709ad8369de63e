/*
 * Declares entity and DTO shapes in four namespaces: the app-setting row, the action row whose
 * ExtendedData ActionProcessingJob deserializes, the activity DTOs, and a job model that copies an
 * activity's name.
 */
using Zennovik.Core.Domain.Enums;

namespace Zennovik.Core.Domain.Entities.Common
{
    public interface IAppSetting
    {
        string Key { get; set; }
        string Value { get; set; }
        string Descriptions { get; set; }
        string Type { get; set; }
    }

    public class AppSetting : IAppSetting
    {
        /// <summary>
        /// Keyed by an int Id, unlike the Guid keys of BaseEntity.
        /// </summary>
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Descriptions { get; set; }
        public string Type { get; set; }
    }
}

namespace Zennovik.Core.Domain.Entities.StateManagement
{
    /// <summary>A row of the "Actions" table; ExtendedData holds a SqlQueryModel</summary>
    public class ActionCommon
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable here, while MainBaseEntity uses a plain int.
        /// </summary>
        public int? NameLingoKey { get; set; }
        /// <summary>
        /// JSON text, and a null value makes ActionProcessingJob stop before running any query.
        /// </summary>
        public string ExtendedData { get; set; }
    }

    public class ActivityCommonDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ActivityVariableCommonDto { }
}

namespace Zennovik.Core.Domain.Entities.JobManagement
{
    using Zennovik.Core.Domain.Entities.StateManagement;

    public class JobCommon { }

    public class JobCommonModel
    {
        public Guid Id { get; set; }
        public Guid? ActivityId { get; set; }
        public Guid? EventId { get; set; }
        public Guid? CorrelationId { get; set; }
        public Guid? TemplateId { get; set; }
        public bool IsMainEntity { get; set; }
        public NodeType NodeType { get; set; }
        public string ActivityName { get; set; }

        public void SetActivityProperties(ActivityCommonDto activity)
        {
            // A null activity clears ActivityName rather than throwing.
            ActivityName = activity?.Name;
        }
    }
}

namespace Zennovik.Core.Domain.Entities.UserManagement
{
    public class Token { }
}
