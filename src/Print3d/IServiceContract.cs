using System;
using System.ServiceModel;

namespace Print3d
{
    /// <summary>
    /// The duplex contract of the print postprocessing server. Every operation reports its
    /// errors as one of the five fault contracts, which the client turns into exceptions.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceCallbackContract))]
    public interface IServiceContract
    {
        /////////////////////////////////////////////////////////////////////////////////////

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        Guid RegisterDevice(DeviceDto device);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        void UnregisterDevice(Guid deviceId);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        Guid RegisterDriver(string definitionPath);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        void UnregisterDriver(Guid driverId);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        Guid RegisterQueue(QueueCreationDto queue);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        void ExecuteQueueAction(Guid queueId, QueueAction action);

        [OperationContract]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        QueryQueuesResult QueryQueues(QueryQueuesParameters parameters);

        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// One operation for every server control request; the result's type follows the
        /// request's.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(NoSuchObjectFaultContract))]
        [FaultContract(typeof(TimeoutFaultContract))]
        [FaultContract(typeof(OperationCanceledFaultContract))]
        [FaultContract(typeof(UnauthorizedAccessFaultContract))]
        [FaultContract(typeof(ServiceFaultContract))]
        IAsyncResult BeginControlServer(ControlServerParameters request, AsyncCallback callback, object state);

        ControlServerResult EndControlServer(IAsyncResult result);

        /////////////////////////////////////////////////////////////////////////////////////
    }

    /// <summary>
    /// What the server may send back over the duplex session.
    /// </summary>
    public interface IServiceCallbackContract
    {
        [OperationContract(IsOneWay = true)]
        void Notify(string message);
    }

    /// <summary>
    /// The callback object of a client that wants no notifications: it ignores them.
    /// </summary>
    public sealed class DisabledServiceCallbackChannel : IServiceCallbackContract
    {
        /// <summary>
        /// The one instance every connection shares.
        /// </summary>
        public static readonly DisabledServiceCallbackChannel Singleton = new DisabledServiceCallbackChannel();

        private DisabledServiceCallbackChannel()
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////

        void IServiceCallbackContract.Notify(string message)
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }

    /// <summary>
    /// How clients reach the server.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Writes the lifecycle of every channel to System.Diagnostics.Trace. Off by default.
        /// </summary>
        public static bool IsConnectionTracingEnabled { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// A duplex channel factory to the server at <paramref name="host"/>:<paramref name="port"/>.
        /// </summary>
        public static DuplexChannelFactory<IServiceContract> CreateServiceChannelFactory(string host, int port, object callback)
        {
            return new DuplexChannelFactory<IServiceContract>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress($"net.tcp://{host}:{port}/Print3dService"));
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
