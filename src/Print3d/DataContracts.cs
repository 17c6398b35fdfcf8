using System;
using System.Runtime.Serialization;

namespace Print3d
{
    /// <summary>
    /// Driver classes the server knows by id; a driver's class is named in its definition file.
    /// </summary>
    public static class KnownDriverClass
    {
        /// <summary>
        /// The driver that does a queue's postprocessing; a queue has at most one.
        /// </summary>
        public static readonly Guid Function = new Guid("0E5C3C52-8D61-4E0B-9B3A-6F3A2C1D7F10");
    }

    [DataContract]
    public enum QueueAction
    {
        [EnumMember] Destroy,
    }

    [DataContract]
    public sealed class DeviceDto
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public Guid ModelId { get; set; }
    }

    [DataContract]
    [KnownType(typeof(RemoteQueueCreationDto))]
    public class QueueCreationDto
    {
        [DataMember] public string Comment { get; set; }
        [DataMember] public Guid DeviceId { get; set; }
        [DataMember] public Guid[] DriverIds { get; set; }
        [DataMember] public string Location { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public bool NonBrowsable { get; set; }
    }

    /// <summary>
    /// A queue that redirects its jobs to queue <see cref="QueueId"/> of another server.
    /// </summary>
    [DataContract]
    public sealed class RemoteQueueCreationDto : QueueCreationDto
    {
        [DataMember] public string Host { get; set; }
        [DataMember] public int Port { get; set; }
        [DataMember] public Guid QueueId { get; set; }
    }

    [DataContract]
    public sealed class QueryQueuesParameters
    {
        /// <summary>
        /// Queues using any of these drivers; all queues when null or empty.
        /// </summary>
        [DataMember] public Guid[] DriverIds { get; set; }
        [DataMember] public bool ExcludeIdle { get; set; }
    }

    [DataContract]
    public sealed class QueryQueuesResult
    {
        [DataMember] public Guid[] QueueIds { get; set; }
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    // Faults

    [DataContract]
    public sealed class NoSuchObjectFaultContract
    {
        [DataMember] public Guid ObjectId { get; set; }
    }

    [DataContract]
    public sealed class TimeoutFaultContract
    {
    }

    [DataContract]
    public sealed class OperationCanceledFaultContract
    {
    }

    [DataContract]
    public sealed class UnauthorizedAccessFaultContract
    {
    }

    [DataContract]
    public sealed class ServiceFaultContract
    {
    }
}
