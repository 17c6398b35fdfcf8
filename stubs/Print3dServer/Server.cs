// Stand-in for the print postprocessing server, a host this machine lacks. It answers the
// library's own IServiceContract over net.tcp on loopback and keeps everything in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Print3d;

namespace Print3dServer
{
    /// <summary>
    /// One server on one loopback port, from <see cref="Start"/> until disposed.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private const string Namespace = "http://tempuri.org/";
        private readonly TcpListener _listener;
        private readonly string _runningMarker;
        private readonly BufferManager _buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly object _lock = new object();

        private readonly Dictionary<Guid, DeviceDto> _devices = new Dictionary<Guid, DeviceDto>();
        private readonly Dictionary<Guid, QueueCreationDto> _queues = new Dictionary<Guid, QueueCreationDto>();
        private readonly Dictionary<Guid, (string Path, DriverRuntimeInformationDto Info)> _drivers =
            new Dictionary<Guid, (string Path, DriverRuntimeInformationDto Info)>();
        private readonly HashSet<Guid> _allQueueDrivers = new HashSet<Guid>();
        private readonly HashSet<(Guid Queue, Guid Driver)> _startedDrivers = new HashSet<(Guid Queue, Guid Driver)>();
        private readonly Dictionary<Guid, ObjectCredential> _driverCredentials = new Dictionary<Guid, ObjectCredential>();
        private readonly Dictionary<Guid, ObjectCredential> _queueCredentials = new Dictionary<Guid, ObjectCredential>();
        private ObjectCredential? _defaultCredential;
        private bool _filterDriverEnabled = true;
        private bool _unexpectedShutdown;

        /// <summary>
        /// Serves on localhost at the port given, 45118 if none, until Ctrl+C or SIGTERM.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 45118;
            using var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context => { context.Cancel = true; stopped.Set(); };
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using (Start(port))
            {
                Console.WriteLine($"Print postprocessing server stand-in on localhost:{port}; Ctrl+C stops it.");
                stopped.Wait();
            }
        }

        /// <summary>
        /// Starts a server on <paramref name="port"/>; disposing it is a clean stop.
        /// </summary>
        public static Server Start(int port) => new Server(port);

        private Server(int port)
        {
            _runningMarker = Path.Combine(Path.GetTempPath(), $"print3d-server-{port}.running");
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _unexpectedShutdown = File.Exists(_runningMarker);
            File.WriteAllText(_runningMarker, "");
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The queues as they were sent, by id.
        /// </summary>
        public IReadOnlyDictionary<Guid, QueueCreationDto> Queues => _queues;

        /// <summary>
        /// Stops listening and removes the marker of a running server.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            File.Delete(_runningMarker);
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // net.tcp framing

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    // version, mode, via and encoding records up to the preamble end
                    for (int record; (record = ReadByte(stream)) != 0x0C;)
                        ReadBytes(stream, record == 0x00 ? 2 : record == 0x02 ? ReadSize(stream) : 1);
                    // This stub acknowledges the preamble without looking at the version, mode,
                    // via or encoding records it skipped, whereas a WCF net.tcp listener checks
                    // them and can answer with a framing fault instead of an acknowledgement.
                    stream.WriteByte(0x0B);
                    var encoder = new NetTcpBinding(SecurityMode.None).CreateBindingElements()
                        .Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().CreateSessionEncoder();
                    while (ReadByte(stream) == 0x06)
                    {
                        var request = encoder.ReadMessage(new ArraySegment<byte>(ReadBytes(stream, ReadSize(stream))), _buffers);
                        var reply = encoder.WriteMessage(Dispatch(request), int.MaxValue, _buffers);
                        stream.WriteByte(0x06);
                        var size = reply.Count;
                        for (; size >= 0x80; size >>= 7)
                            stream.WriteByte((byte)(size & 0x7F | 0x80));
                        stream.WriteByte((byte)size);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                        _buffers.ReturnBuffer(reply.Array);
                    }
                    stream.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // the client dropped the connection
                }
            }
        }

        private static int ReadByte(Stream stream)
        {
            var value = stream.ReadByte();
            return value >= 0 ? value : throw new EndOfStreamException();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        private static int ReadSize(Stream stream)
        {
            var size = 0;
            for (int shift = 0, value = 0x80; value >= 0x80; shift += 7)
                size |= ((value = ReadByte(stream)) & 0x7F) << shift;
            return size;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // Dispatch: each operation of IServiceContract is the method of this class of the same
        // name, ControlServer included.

        private Message Dispatch(Message request)
        {
            var action = request.Headers.Action;
            var operation = action.Substring(action.LastIndexOf('/') + 1);
            var contract = typeof(IServiceContract);
            var method = contract.GetMethod(operation);
            var parameters = (method ?? contract.GetMethod("Begin" + operation)).GetParameters();
            var resultType = (method ?? contract.GetMethod("End" + operation)).ReturnType;

            var reader = request.GetReaderAtBodyContents();
            reader.ReadStartElement();
            var arguments = parameters.TakeWhile(p => reader.IsStartElement())
                .Select(p => new DataContractSerializer(p.ParameterType).ReadObject(reader, false)).ToArray();

            Message reply;
            try
            {
                object result;
                lock (_lock)
                    result = GetType().GetMethod(operation, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, arguments);
                reply = Message.CreateMessage(request.Version, action + "Response", new ReplyBody(operation, resultType, result));
            }
            catch (TargetInvocationException e)
            {
                var detail = (e.InnerException as Fault)?.Detail ?? new ServiceFaultContract();
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), e.InnerException.Message, detail,
                    action + detail.GetType().Name + "Fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private sealed class ReplyBody(string operation, Type type, object value) : BodyWriter(true)
        {
            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(operation + "Response", Namespace);
                if (type != typeof(void))
                    new DataContractSerializer(type, operation + "Result", Namespace).WriteObject(writer, value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// A typed fault; any other exception of an operation is a <see cref="ServiceFaultContract"/>.
        /// </summary>
        private sealed class Fault(object detail, string reason) : Exception(reason)
        {
            public object Detail { get; } = detail;
        }

        private static T Get<T>(Dictionary<Guid, T> objects, Guid id) =>
            objects.TryGetValue(id, out var value) ? value : throw NoSuchObject(id);

        private static List<T> GetAll<T>(Dictionary<Guid, T> objects, Guid[] ids) => ids.Select(id => Get(objects, id)).ToList();

        private static Guid[] AddOrRemove(Guid[] ids, Guid[] changed, bool add) =>
            add ? ids.Union(changed).ToArray() : ids.Except(changed).ToArray();

        private static Fault NoSuchObject(Guid id) =>
            new Fault(new NoSuchObjectFaultContract { ObjectId = id }, $"No object has the id {id}.");

        private static Guid Add<T>(Dictionary<Guid, T> objects, T value)
        {
            var id = Guid.NewGuid();
            objects.Add(id, value);
            return id;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // Devices, drivers and queues

        private Guid RegisterDevice(DeviceDto device) => Add(_devices, device);

        private void UnregisterDevice(Guid deviceId)
        {
            if (!_devices.Remove(deviceId))
                throw NoSuchObject(deviceId);
            foreach (var queueId in _queues.Where(q => q.Value.DeviceId == deviceId).Select(q => q.Key).ToList())
                ExecuteQueueAction(queueId, QueueAction.Destroy);
        }

        private Guid RegisterDriver(string definitionPath)
        {
            var classId = Guid.Parse(XDocument.Load(definitionPath).Root.Attribute("ClassId").Value);
            return Add(_drivers, (definitionPath, new DriverRuntimeInformationDto
            {
                ClassId = classId, Enabled = true, ExcludedDriverIds = [], ExcludedQueueIds = [],
            }));
        }

        private void UnregisterDriver(Guid driverId)
        {
            AssignDriver(false, Guid.Empty, [driverId]);
            _drivers.Remove(driverId);
        }

        private bool IsMisconfigured(Guid driverId) => !File.Exists(_drivers[driverId].Path);

        private Guid RegisterQueue(QueueCreationDto queue)
        {
            Get(_devices, queue.DeviceId);
            GetAll(_drivers, queue.DriverIds ??= []);
            queue.DriverIds = queue.DriverIds.Union(_allQueueDrivers).ToArray();
            return Add(_queues, queue);
        }

        private void ExecuteQueueAction(Guid queueId, QueueAction action)
        {
            if (!_queues.Remove(queueId))
                throw NoSuchObject(queueId);
            _startedDrivers.RemoveWhere(s => s.Queue == queueId);
        }

        private QueryQueuesResult QueryQueues(QueryQueuesParameters parameters) => new QueryQueuesResult
        {
            QueueIds = _queues
                .Where(q => parameters.DriverIds is not { Length: > 0 } || q.Value.DriverIds.Intersect(parameters.DriverIds).Any())
                .Where(q => !parameters.ExcludeIdle || _startedDrivers.Any(s => s.Queue == q.Key))
                .Select(q => q.Key).ToArray(),
        };

        /// <summary>
        /// Assigns to or unassigns from one queue, or all queues, present and future, when
        /// <paramref name="queueId"/> is empty.
        /// </summary>
        private void AssignDriver(bool assign, Guid queueId, Guid[] driverIds)
        {
            GetAll(_drivers, driverIds);
            var queues = queueId == Guid.Empty ? _queues.Values.ToList() : [Get(_queues, queueId)];
            if (queueId == Guid.Empty && assign)
                _allQueueDrivers.UnionWith(driverIds);
            else if (queueId == Guid.Empty)
                _allQueueDrivers.ExceptWith(driverIds);
            foreach (var queue in queues)
                queue.DriverIds = AddOrRemove(queue.DriverIds, driverIds, assign);
            if (!assign)
                _startedDrivers.RemoveWhere(s => driverIds.Contains(s.Driver) && (queueId == Guid.Empty || s.Queue == queueId));
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // ControlServer

        private ControlServerResult ControlServer(ControlServerParameters request) => request switch
        {
            QueryDriverParameters p => QueryDriver(p),
            UpdateDriverParameters p => UpdateDriver(p),
            StartDriverParameters p => StartDriver(p.QueueId, p.DriverId),
            StopDriverParameters p => StopDriver(p.QueueId, p.DriverId),
            CheckAccessParameters p => CheckAccess(p.MayModifyDirectoryPath),
            ConfigureDriverHostParameters p => ConfigureDriverHost(p),
            QueryHealthParameters p => QueryHealth(p),
            QueryObjectSecurityParameters p => QueryObjectSecurity(p.QueueId, p.JobId),
            _ => throw new NotSupportedException(request?.GetType().Name),
        };

        private QueryDriverResult QueryDriver(QueryDriverParameters parameters)
        {
            var driverIds = (parameters.QueueId == Guid.Empty ? _drivers.Keys.ToArray() : Get(_queues, parameters.QueueId).DriverIds)
                .Where(id => !parameters.ExcludeMisconfigured || !IsMisconfigured(id)).ToArray();
            return new QueryDriverResult
            {
                Drivers = driverIds.Select(id => new DriverDto { Id = id }).ToArray(),
                RuntimeInformations = parameters.IncludeRuntimeInformation ? driverIds.Select(id => _drivers[id].Info).ToArray() : null,
                FilterDriverEnabled = _filterDriverEnabled,
            };
        }

        private ControlServerResult UpdateDriver(UpdateDriverParameters parameters)
        {
            foreach (var command in parameters.Commands ?? [])
            {
                switch (command)
                {
                    case UpdateDriverParameters.AssignDriver c:
                        AssignDriver(c.Assign, c.QueueId, c.DriverIds);
                        break;
                    case UpdateDriverParameters.EnableFilterDriver c when c.DriverIds == null:
                        _filterDriverEnabled = c.Enable;
                        break;
                    case UpdateDriverParameters.EnableFilterDriver c:
                        GetAll(_drivers, c.DriverIds).ForEach(driver => driver.Info.Enabled = c.Enable);
                        break;
                    case UpdateDriverParameters.EnableFilterDriverForDriver c:
                        var filter = Get(_drivers, c.FilterDriverId).Info;
                        GetAll(_drivers, c.DriverIds);
                        filter.ExcludedDriverIds = AddOrRemove(filter.ExcludedDriverIds, c.DriverIds, !c.Enable);
                        break;
                    case UpdateDriverParameters.EnableFilterDriverForQueue c:
                        filter = Get(_drivers, c.FilterDriverId).Info;
                        GetAll(_queues, c.QueueIds);
                        filter.ExcludedQueueIds = AddOrRemove(filter.ExcludedQueueIds, c.QueueIds, !c.Enable);
                        break;
                }
            }
            return null;
        }

        private ControlServerResult StartDriver(Guid queueId, Guid driverId)
        {
            if (!Get(_queues, queueId).DriverIds.Contains(driverId))
                throw NoSuchObject(driverId);
            _startedDrivers.Add((queueId, driverId));
            return null;
        }

        private ControlServerResult StopDriver(Guid queueId, Guid driverId)
        {
            Get(_queues, queueId);
            _startedDrivers.Remove((queueId, driverId));
            return null;
        }

        private static CheckAccessResult CheckAccess(string directoryPath)
        {
            try
            {
                var probe = Path.Combine(directoryPath, Path.GetRandomFileName());
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                return new CheckAccessResult();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new CheckAccessResult { MayModifyDirectoryError = e.Message };
            }
        }

        private ConfigureDriverHostResult ConfigureDriverHost(ConfigureDriverHostParameters parameters)
        {
            if (!parameters.QueryOnly)
            {
                _defaultCredential = parameters.DefaultCredential ?? _defaultCredential;
                foreach (var credential in parameters.DriverCredentials ?? [])
                    _driverCredentials[credential.ObjectId] = credential;
                foreach (var credential in parameters.QueueCredentials ?? [])
                    _queueCredentials[credential.ObjectId] = credential;
            }
            return new ConfigureDriverHostResult
            {
                DefaultCredential = _defaultCredential,
                DriverCredentials = _driverCredentials.Values.ToArray(),
                QueueCredentials = _queueCredentials.Values.ToArray(),
            };
        }

        private QueryHealthResult QueryHealth(QueryHealthParameters parameters)
        {
            var result = new QueryHealthResult
            {
                UnexpectedShutdown = _unexpectedShutdown,
                QueuesWithMisconfiguredDriver = _queues
                    .Where(q => (parameters.QueueIds == null || parameters.QueueIds.Contains(q.Key)) && q.Value.DriverIds.Any(IsMisconfigured))
                    .Select(q => q.Key).ToArray(),
            };
            _unexpectedShutdown &= !parameters.Acknowledged;
            return result;
        }

        private QueryObjectSecurityResult QueryObjectSecurity(Guid queueId, Guid jobId)
        {
            if (queueId != Guid.Empty)
                Get(_queues, queueId);
            else if (jobId != Guid.Empty)
                throw new ArgumentException("A job id needs a queue id.");
            return new QueryObjectSecurityResult
            {
                SecurityDescriptor = jobId != Guid.Empty ? "O:COG:SYD:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;CO)"
                    : queueId != Guid.Empty ? "O:SYG:SYD:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGW;;;AU)"
                    : "O:SYG:SYD:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;AU)",
            };
        }
    }
}
