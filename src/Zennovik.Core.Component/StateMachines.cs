/*
 * Defines the request contracts for the state-machine service, which match the request clients
 * Program registers. Concrete message classes carry the activity, event, correlation and model
 * data for each request. StateMachineStatus gives the shape of a reply.
 */
using Zennovik.Core.Domain.Entities.StateManagement;
using Zennovik.Core.Domain.Enums;
using Zennovik.Core.Component.StateMachines;

namespace Zennovik.Core.Component.StateMachines
{
    /// <summary>Asks the state-machine service to start the requisite of an activity</summary>
    public interface IRequisiteInitialize
    {
        Guid ActivityId { get; }
    }

    /// <summary>Asks the state-machine service to start a job of an activity</summary>
    public interface IInitializeJob
    {
        Guid? ActivityId { get; }
    }
}

namespace Zennovik.Core.Component.Models.StateMachine
{
    public class RequisiteInitializeModel : IRequisiteInitialize
    {
        public Guid ActivityId { get; set; }
        public Guid EventId { get; set; }
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// Only TrackingNumber is optional here; the other identifiers are plain Guids.
        /// </summary>
        public Guid? TrackingNumber { get; set; }
        public string ModelType { get; set; }
        public string EntityType { get; set; }
        public string ModelData { get; set; }
        public List<ActivityVariableCommonDto> Variables { get; set; }
        public StateCode StateCode { get; set; }
        public bool IsInitial { get; set; }
    }

    public class InitializeJobModel : IInitializeJob
    {
        /// <summary>
        /// Nullable here to match IInitializeJob, unlike the required ActivityId of
        /// IRequisiteInitialize.
        /// </summary>
        public Guid? ActivityId { get; set; }
        public Guid? CorrelationId { get; set; }
        public bool AddJob { get; set; }
    }

    public class StateMachineStatus
    {
        public bool IsSuccessfullyCompleted { get; set; }
        /// <summary>
        /// A flag, not an instance object.
        /// </summary>
        public bool StateMachineInstance { get; set; }
    }
}
