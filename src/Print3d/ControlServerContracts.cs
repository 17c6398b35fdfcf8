/*
 * Declares the requests and results carried by the single BeginControlServer/EndControlServer
 * operation. Every request derives from ControlServerParameters and every result from
 * ControlServerResult. The KnownType lists on those two bases let DataContractSerializer carry a
 * derived object through a member declared as the base type. A new request or result type that has
 * no KnownType entry on its base cannot be serialized there. Most request types have a result type
 * of matching name. StartDriverParameters, StopDriverParameters and UpdateDriverParameters have
 * none in ControlServerResult's list.
 */
using System;
using System.Runtime.Serialization;

namespace Print3d
{
    /// <summary>
    /// A request of <see cref="IServiceContract.BeginControlServer"/>.
    /// </summary>
    [DataContract]
    [KnownType(typeof(QueryDriverParameters))]
    [KnownType(typeof(StartDriverParameters))]
    [KnownType(typeof(StopDriverParameters))]
    [KnownType(typeof(CheckAccessParameters))]
    [KnownType(typeof(ConfigureDriverHostParameters))]
    [KnownType(typeof(QueryHealthParameters))]
    [KnownType(typeof(QueryObjectSecurityParameters))]
    [KnownType(typeof(UpdateDriverParameters))]
    public class ControlServerParameters
    {
    }

    /// <summary>
    /// A result of <see cref="IServiceContract.EndControlServer"/>; null for requests that
    /// return nothing.
    /// </summary>
    [DataContract]
    [KnownType(typeof(QueryDriverResult))]
    [KnownType(typeof(CheckAccessResult))]
    [KnownType(typeof(ConfigureDriverHostResult))]
    [KnownType(typeof(QueryHealthResult))]
    [KnownType(typeof(QueryObjectSecurityResult))]
    public class ControlServerResult
    {
    }

    /// <summary>
    /// The drivers of a queue, or of the server when <see cref="QueueId"/> is empty.
    /// </summary>
    [DataContract]
    public sealed class QueryDriverParameters : ControlServerParameters
    {
        /// <summary>
        /// Each DataMember goes on the wire under its property name, so renaming a property here,
        /// or in any contract type of this file, changes the format that both ends of the channel
        /// must share.
        /// </summary>
        [DataMember] public Guid QueueId { get; set; }
        [DataMember] public bool IncludeFilterDrivers { get; set; }
        [DataMember] public bool IncludeRuntimeInformation { get; set; }
        [DataMember] public bool ExcludeMisconfigured { get; set; }
    }

    [DataContract]
    public sealed class DriverDto
    {
        /// <summary>
        /// A driver travels as its id alone; what else is reported about it comes in the entry of
        /// QueryDriverResult.RuntimeInformations at the same index.
        /// </summary>
        [DataMember] public Guid Id { get; set; }
    }

    [DataContract]
    public sealed class DriverRuntimeInformationDto
    {
        [DataMember] public Guid ClassId { get; set; }
        [DataMember] public Guid[] ClassInterfaceIds { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public Guid[] ExcludedDriverIds { get; set; }
        [DataMember] public Guid[] ExcludedQueueIds { get; set; }
    }

    /// <summary>
    /// <see cref="RuntimeInformations"/> holds one entry for each of <see cref="Drivers"/>, in
    /// the same order.
    /// </summary>
    [DataContract]
    public sealed class QueryDriverResult : ControlServerResult
    {
        [DataMember] public DriverDto[] Drivers { get; set; }
        [DataMember] public DriverRuntimeInformationDto[] RuntimeInformations { get; set; }
        [DataMember] public bool? FilterDriverEnabled { get; set; }
    }

    [DataContract]
    public sealed class StartDriverParameters : ControlServerParameters
    {
        [DataMember] public Guid QueueId { get; set; }
        /// <summary>
        /// Start and stop name a driver on one queue by the two ids together, not by the driver id
        /// alone.
        /// </summary>
        [DataMember] public Guid DriverId { get; set; }
    }

    [DataContract]
    public sealed class StopDriverParameters : ControlServerParameters
    {
        [DataMember] public Guid QueueId { get; set; }
        [DataMember] public Guid DriverId { get; set; }
    }

    [DataContract]
    public sealed class CheckAccessParameters : ControlServerParameters
    {
        [DataMember] public string MayModifyDirectoryPath { get; set; }
    }

    /// <summary>
    /// <see cref="MayModifyDirectoryError"/> is null when the directory may be modified.
    /// </summary>
    [DataContract]
    public sealed class CheckAccessResult : ControlServerResult
    {
        [DataMember] public string MayModifyDirectoryError { get; set; }
    }

    /// <summary>
    /// A credential, encrypted by the client, of the driver host that runs for an object.
    /// </summary>
    [DataContract]
    public struct ObjectCredential
    {
        [DataMember] public Guid ObjectId { get; set; }
        /// <summary>
        /// A byte array is what CredentialHelper.EncryptCredential returns and what
        /// DecryptCredential takes, so the credential crosses the wire only in that encrypted form.
        /// </summary>
        [DataMember] public byte[] EncryptedCredential { get; set; }
    }

    /// <summary>
    /// Sets the credentials it holds, unless <see cref="QueryOnly"/>; the result holds all
    /// credentials of the server.
    /// </summary>
    [DataContract]
    public sealed class ConfigureDriverHostParameters : ControlServerParameters
    {
        [DataMember] public bool QueryOnly { get; set; }
        /// <summary>
        /// Declared as ObjectCredential? because the struct itself cannot be null; a null here lets
        /// a request carry no default credential, while a plain struct member would always send
        /// one, with an empty ObjectId and null bytes when unset.
        /// </summary>
        [DataMember] public ObjectCredential? DefaultCredential { get; set; }
        [DataMember] public ObjectCredential[] DriverCredentials { get; set; }
        [DataMember] public ObjectCredential[] QueueCredentials { get; set; }
    }

    [DataContract]
    public sealed class ConfigureDriverHostResult : ControlServerResult
    {
        /// <summary>
        /// Nullable for the same reason as in the request, so a result can report that no default
        /// credential exists.
        /// </summary>
        [DataMember] public ObjectCredential? DefaultCredential { get; set; }
        [DataMember] public ObjectCredential[] DriverCredentials { get; set; }
        [DataMember] public ObjectCredential[] QueueCredentials { get; set; }
    }

    [DataContract]
    public sealed class QueryHealthParameters : ControlServerParameters
    {
        [DataMember] public bool Acknowledged { get; set; }
        [DataMember] public Guid[] QueueIds { get; set; }
    }

    [DataContract]
    public sealed class QueryHealthResult : ControlServerResult
    {
        [DataMember] public bool StorageCorruption { get; set; }
        [DataMember] public bool UnexpectedShutdown { get; set; }
        [DataMember] public Guid[] QueuesWithMisconfiguredDriver { get; set; }
    }

    [DataContract]
    public sealed class QueryObjectSecurityParameters : ControlServerParameters
    {
        [DataMember] public Guid QueueId { get; set; }
        [DataMember] public Guid JobId { get; set; }
        [DataMember] public bool Default { get; set; }
    }

    /// <summary>
    /// The security descriptor in SDDL form.
    /// </summary>
    [DataContract]
    public sealed class QueryObjectSecurityResult : ControlServerResult
    {
        [DataMember] public string SecurityDescriptor { get; set; }
    }

    /// <summary>
    /// Commands applied in order. An empty queue id means all queues, present and future; no
    /// driver ids in <see cref="EnableFilterDriver"/> means the server-wide switch.
    /// </summary>
    [DataContract]
    public sealed class UpdateDriverParameters : ControlServerParameters
    {
        /// <summary>
        /// Each element is serialized as its derived type, which is why Command lists every command
        /// class as a KnownType; a new command class needs its own entry there or it cannot be
        /// sent.
        /// </summary>
        [DataMember] public Command[] Commands { get; set; }
        [DataMember] public bool WaitForCompletion { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////

        [DataContract]
        [KnownType(typeof(AssignDriver))]
        [KnownType(typeof(EnableFilterDriver))]
        [KnownType(typeof(EnableFilterDriverForDriver))]
        [KnownType(typeof(EnableFilterDriverForQueue))]
        public class Command
        {
        }

        [DataContract]
        public sealed class AssignDriver : Command
        {
            [DataMember] public bool Assign { get; set; }
            [DataMember] public Guid QueueId { get; set; }
            [DataMember] public Guid[] DriverIds { get; set; }
        }

        [DataContract]
        public sealed class EnableFilterDriver : Command
        {
            /// <summary>
            /// DriverIds is an array, so the server-wide switch is chosen by sending it null rather
            /// than by a separate flag.
            /// </summary>
            [DataMember] public bool Enable { get; set; }
            [DataMember] public Guid[] DriverIds { get; set; }
        }

        [DataContract]
        public sealed class EnableFilterDriverForDriver : Command
        {
            /// <summary>
            /// Same shape as EnableFilterDriverForQueue, with driver ids where that class has queue
            /// ids; in both, FilterDriverId names the filter driver the command acts on.
            /// </summary>
            [DataMember] public bool Enable { get; set; }
            [DataMember] public Guid FilterDriverId { get; set; }
            [DataMember] public Guid[] DriverIds { get; set; }
        }

        [DataContract]
        public sealed class EnableFilterDriverForQueue : Command
        {
            [DataMember] public bool Enable { get; set; }
            [DataMember] public Guid FilterDriverId { get; set; }
            [DataMember] public Guid[] QueueIds { get; set; }
        }
    }
}
