using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Nordeno.ServiceModel;
using Print3d;

namespace Print3dService
{
	/// <summary>
	/// Configurations made through this class usually take immediate effect.
	/// <para/>
	/// Notes for frequent operation makers:
	/// <para/>
	/// - Add <see cref="Guid.Empty"/> to the driver ids to add the driver to all queues (both present and future).
	/// <para/>
	/// - Call <see cref="DriverSetupUpdater.IgnoreMissingObjects"/> before the enumerated operations of <see cref="UpdateDriverSetup()"/>.
	/// </summary>
	public sealed class Configurator
	{
		private readonly ServiceConnection _connection;

		/// <summary>
		/// It connects to the server as a user and can create devices or queues for the user.
		/// <para/>
		/// Those created objects will be owned by this user and can be only seen by this user.
		/// <para/>
		/// The connection is not maintained by the <see cref="Configurator"/> instance itself.
		/// </summary>
		/// <param name="host"> Server address. </param>
		/// <param name="port"> Server serivce port. </param>
		public Configurator(string host, int port)
		{
			_connection = new ServiceConnection(host, port);
		}

		#region Device

		/// <summary>
		/// Register a device to postprocessing server.
		/// <para/>
		/// A printer can have multiple print queues while it has only one corresponding device.
		/// </summary>
		public Guid RegisterDevice(DeviceCreationInformation creationInformation)
		{
			var dto = new DeviceDto
			{
				Name = creationInformation.Name,
				ModelId = creationInformation.ModelId,
			};

			// Guid.Empty is returned only if the request completes without assigning, which the
			// lambda always does on success.
			var id = Guid.Empty;
			_connection.DoRequest(service => { id = service.RegisterDevice(dto); });
			return id;
		}

		/// <summary>
		/// Unregister the device and the print queues that refer to it.
		/// </summary>
		public void UnregisterDevice(Guid id)
		{
			_connection.DoRequest(service => { service.UnregisterDevice(id); });
		}

		#endregion

		#region Driver

		/// <summary>
		/// Add a driver definition to postprocessing server.
		/// <para/>
		/// When postprocessing server is on the same machine with the caller, <paramref name="definitionPath"/>
		/// should be a local absolute path. Otherwise the postprocessing server machine should have a share of the directory
		/// containing the specified file, and the caller needs to have write privilege on that share.
		/// </summary>
		public Guid RegisterDriver(string definitionPath)
		{
			var id = Guid.Empty;
			_connection.DoRequest(service => { id = service.RegisterDriver(definitionPath); });
			return id;
		}

		/// <summary>
		/// Unregister a active driver.
		/// </summary>
		/// <param name="driverMayAbsent"> Whether to ignore when the driver is not present. </param>
		public void UnregisterDriver(Guid id, bool driverMayAbsent = false)
		{
			_connection.DoRequest(service =>
			{
				try
				{
					service.UnregisterDriver(id);
				}
				catch (FaultException<NoSuchObjectFaultContract> fault)
					when (driverMayAbsent && fault.Detail.ObjectId == id)
				{
					System.Diagnostics.Trace.TraceWarning(fault.ToString());
				}
			});
		}

		/// <summary>
		/// Query driver settings on server level.
		/// </summary>
		public DriverSetup GetDriverSetup()
		{
			return GetDriverSetup(Guid.Empty);
		}

		/// <summary>
		/// Query and modify driver settings on queue level.
		/// </summary>
		public DriverSetupUpdater UpdateDriverSetup()
		{
			return new DriverSetupUpdater(_connection);
		}

		#endregion

		#region Queue

		/// <summary>
		/// Create a local queue or a queue redirecting to a remote queue.
		/// <para/>
		/// A new queue is initially disabled.
		/// </summary>
		public Guid RegisterQueue(QueueCreationInformation creationInformation)
		{
			QueueCreationDto dto;
			// A non-empty remote queue id is what selects a redirecting queue; Host and Port are
			// ignored otherwise.
			if (creationInformation.Remote.QueueId != Guid.Empty)
			{
				dto = new RemoteQueueCreationDto
				{
					Host = creationInformation.Remote.Host,
					Port = creationInformation.Remote.Port,
					QueueId = creationInformation.Remote.QueueId,
				};
			}
			else
			{
				dto = new QueueCreationDto();
			}
			dto.Comment = creationInformation.Comment;
			dto.DeviceId = creationInformation.DeviceId;
			dto.DriverIds = creationInformation.DriverIds;
			dto.Location = creationInformation.Location;
			dto.Name = creationInformation.Name;
			dto.NonBrowsable = creationInformation.NonBrowsable;

			var id = Guid.Empty;
			_connection.DoRequest(service => { id = service.RegisterQueue(dto); });
			return id;
		}

		/// <summary>
		/// Remove a print queue.
		/// <para/>
		/// Jobs currently processing in the queue will fail.
		/// </summary>
		public void UnregisterQueue(Guid id)
		{
			_connection.DoRequest(service => { service.ExecuteQueueAction(id, QueueAction.Destroy); });
		}

		#endregion

		/// <summary>
		/// Get all queues affected by the changes of given drivers.
		/// </summary>
		internal IEnumerable<Guid> GetDependentQueues(IEnumerable<Guid> driverIds)
		{
			var request = new QueryQueuesParameters()
			{
				DriverIds = driverIds.ToArray(),
			};
			QueryQueuesResult reply = null;
			_connection.DoRequest(service => { reply = service.QueryQueues(request); });

			// QueueIds is returned as the server sent it and may be null.
			return reply.QueueIds;
		}

		/// <summary>
		/// Get queues which is being processing a job.
		/// </summary>
		internal IEnumerable<Guid> GetBusyQueues(IEnumerable<Guid> driverIds)
		{
			var request = new QueryQueuesParameters()
			{

				DriverIds = driverIds?.ToArray(),
				ExcludeIdle = true,
			};
			QueryQueuesResult reply = null;
			_connection.DoRequest(service => { reply = service.QueryQueues(request); });

			return reply.QueueIds;
		}

		/// <summary>
		/// Remove function driver from a queue if it has.
		/// </summary>
		/// <param name="queueId"> Must not be <see cref="Guid.Empty"/> </param>
		[Obsolete("remove this method when BPS 3.0 becomes minimum requirement")]
		public void UnassignFunctionDriver(Guid queueId, bool waitForCompletion)
		{
			var driverSetup = GetDriverSetup(queueId);
			// Only the first function-class driver is removed, even if the queue lists more than
			// one.
			var functionDriver = driverSetup.Drivers.FirstOrDefault(d => d.ClassId == KnownDriverClass.Function);
			if (functionDriver != null)
			{
				UpdateDriverSetup()
					.UnassignDriverFromQueue(queueId, functionDriver.Id)
					.Commit(waitForCompletion);
			}
		}


		#region Driver Setup

		/// <summary>
		/// Query driver settings of a queue.
		/// </summary>
		/// <param name="queueId">
		/// Server level setup if <see cref="Guid.Empty"/>.
		/// </param>
		public DriverSetup GetDriverSetup(Guid queueId)
		{
			var request = new QueryDriverParameters()
			{
				QueueId = queueId,
				IncludeFilterDrivers = true,
				IncludeRuntimeInformation = true,
			};
			var response = default(QueryDriverResult);

			_connection.DoRequest(service =>
			{
				var result = service.BeginControlServer(request, null, null);
				response = (QueryDriverResult)service.EndControlServer(result);
			});

			return new DriverSetup()
			{
				Drivers = response.Drivers
					?.Zip(response.RuntimeInformations, (a, b) => new {Driver = a, RuntimeInformation = b})
					.Select(i => new DriverRuntimeInformation
					{
						ClassId = i.RuntimeInformation.ClassId,
						ClassInterfaceIds = i.RuntimeInformation.ClassInterfaceIds ?? Enumerable.Empty<Guid>(),
						Enabled = i.RuntimeInformation.Enabled,
						ExcludedDriverIds = i.RuntimeInformation.ExcludedDriverIds ?? Enumerable.Empty<Guid>(),
						ExcludedQueueIds = i.RuntimeInformation.ExcludedQueueIds ?? Enumerable.Empty<Guid>(),
						Id = i.Driver.Id,
					})
					.ToImmutableList()
					?? Enumerable.Empty<DriverRuntimeInformation>(),
				FilterDriverEnabled = response.FilterDriverEnabled,
			};
		}

		/// <summary>
		/// It will return after driver is started.
		/// <para/>
		/// GetTask, SetTask operation's default timeout is 60s.
		/// </summary>
		public void StartDriver(Guid queueId, Guid driverId)
		{
			_connection.DoRequest(service =>
			{
				var result = service.BeginControlServer(
					new StartDriverParameters()
					{
						QueueId = queueId,
						DriverId = driverId,
					}, null, null);
				service.EndControlServer(result);
			});
		}

		/// <summary>
		/// It return after driver is stopped.
		/// <para/>
		/// GetTask, SetTask operation's default timeout is 60s.
		/// </summary>
		public void StopDriver(Guid queueId, Guid driverId)
		{
			_connection.DoRequest(service =>
			{
				var result = service.BeginControlServer(
					new StopDriverParameters()
					{
						QueueId = queueId,
						DriverId = driverId,
					}, null, null);
				service.EndControlServer(result);
			});
		}

		#endregion

		/// <summary>
		/// Ensure caller has R/W privileges on a directory if possible.
		/// </summary>
		public void EnsureMayModifyDirectory(string path)
		{
			CheckAccessResult response = null;
			_connection.DoRequest(service =>
			{
				var request = new CheckAccessParameters
				{
					MayModifyDirectoryPath = path,
				};
				var result = service.BeginControlServer(request, null, null);
				response = (CheckAccessResult) service.EndControlServer(result);
			});
			// The server reports the access problem as text instead of a fault, so it is turned
			// into an exception here.
			if (response.MayModifyDirectoryError != null)
				throw new InvalidOperationException(response.MayModifyDirectoryError);
		}

		/// <summary>
		/// Get credentials with encrypted forms redacted.
		/// </summary>
		public DriverHostStartupInformation GetDriverHostStartupInformation()
		{
			ConfigureDriverHostResult response = null;
			_connection.DoRequest(service =>
			{
				var request = new ConfigureDriverHostParameters
				{
					QueryOnly = true,
				};
				var result = service.BeginControlServer(request, null, null);
				response = (ConfigureDriverHostResult) service.EndControlServer(result);
			});
			return new DriverHostStartupInformation(response);
		}

		/// <summary>
		/// Set credentials.
		/// </summary>
		public void SetDriverHostStartupInformation(DriverHostStartupInformation startupInformation)
		{    
			var request = startupInformation.ToServerRequest();
			_connection.DoRequest(service =>
			{ 
				var result = service.BeginControlServer(request, null, null);
				service.EndControlServer(result);
			});
		}

		public ServerHealth QueryServerHealth(bool acknowledge = false)
		{
			QueryHealthResult response = null;
			_connection.DoRequest(service =>
			{
				var request = new QueryHealthParameters()
				{
					Acknowledged = acknowledge,
				};
				var result = service.BeginControlServer(request, null, null);
				response = (QueryHealthResult) service.EndControlServer(result);
			});

			return new ServerHealth()
			{
				StorageCorrupted = response.StorageCorruption,
				UnexpectedShutdown = response.UnexpectedShutdown,
			};
		}

		/// <summary>
		/// Filter errors which don't affect given queue only.
		/// </summary>
		public QueueHealth CheckQueueHealth(Guid queueId)
		{
			QueryHealthResult response = null;
			_connection.DoRequest(service =>
			{
				var result = service.BeginControlServer(new QueryHealthParameters() { QueueIds = new[] { queueId } },
				                                        null, null);
				response = (QueryHealthResult) service.EndControlServer(result);
			});

			return new QueueHealth()
			{
				DriverMisconfigured = response.QueuesWithMisconfiguredDriver?.Contains(queueId) == true,
			};
		}

		public IEnumerable<Guid> QueryValidDrivers()
		{
			QueryDriverResult response = null;
			_connection.DoRequest(service =>
			{
				var result = service.BeginControlServer(new QueryDriverParameters() {ExcludeMisconfigured = true},
				                                        null, null);
				response = (QueryDriverResult) service.EndControlServer(result);
			});
			// Only driver ids are returned; a null list becomes an empty sequence.
			return response.Drivers?.Select(d => d.Id) ?? Enumerable.Empty<Guid>();
		}

		/// <summary>
		/// Query the default object security which is created by platform binaries on server start.
		/// Note that this does not execute any postprocessing code.
		/// </summary>
		/// <param name="queueId"> Must not be <see cref="Guid.Empty"/> if <paramref name="jobId"/> is not <see cref="Guid.Empty"/>.</param>
		/// <param name="jobId"> Can only be not <see cref="Guid.Empty"/> if <paramref name="queueId"/> is not <see cref="Guid.Empty"/></param>
		public string QueryDefaultObjectSecurityDescriptorSddlForm(Guid queueId, Guid jobId)
		{
			var request = new QueryObjectSecurityParameters()
			{
				QueueId = queueId,
				JobId = jobId,
				Default = true,
			};
			QueryObjectSecurityResult response = null;
			_connection.DoRequest(service =>
			{
				IAsyncResult result = service.BeginControlServer(request, null, null);
				response = (QueryObjectSecurityResult) service.EndControlServer(result);
			});
			return response.SecurityDescriptor;
		}

		/// <summary>
		/// Query the default server security.
		/// See <see cref="QueryDefaultObjectSecurityDescriptorSddlForm"/> for more info.
		/// </summary>
		public string QueryDefaultServerSecurityDescriptorSddlForm()
		{
			return QueryDefaultObjectSecurityDescriptorSddlForm(Guid.Empty, Guid.Empty);
		}

		/// <summary>
		/// Query the default queue security.
		/// See <see cref="QueryDefaultObjectSecurityDescriptorSddlForm"/> for more info.
		/// </summary>
		public string QueryDefaultQueueSecurityDescriptorSddlForm(Guid queueId)
		{
			return QueryDefaultObjectSecurityDescriptorSddlForm(queueId, Guid.Empty);
		}

		/// <summary>
		/// Query the default job security.
		/// Note that this does not execute any postprocessing code.
		/// </summary>
		public string QueryDefaultJobSecurityDescriptorSddlForm(Guid queueId, Guid jobId)
		{
			return QueryDefaultObjectSecurityDescriptorSddlForm(queueId, jobId);
		}
	}

	public sealed class DriverRuntimeInformation
	{
		public Guid ClassId { get; internal set; }
		public IEnumerable<Guid> ClassInterfaceIds { get; internal set; }
		public bool Enabled { get; internal set; }
		public IEnumerable<Guid> ExcludedDriverIds { get; internal set; }
		public IEnumerable<Guid> ExcludedQueueIds { get; internal set; }
		public Guid Id { get; internal set; }
	}

	public sealed class DriverSetup
	{
		public IEnumerable<DriverRuntimeInformation> Drivers { get; internal set; }
		public bool? FilterDriverEnabled { get; internal set; }
	}

	public struct DeviceCreationInformation
	{
		public string Name { get; set; }
		public Guid ModelId { get; set; }
	}

	[Serializable]
	public sealed class DriverHostStartupInformation
	{
		public DriverHostStartupInformation() { }

		internal DriverHostStartupInformation(ConfigureDriverHostResult serverResponse)
		{
			// DefaultCredential is a nullable struct here; its presence marks the default as set
			// so that ToServerRequest sends it back unchanged.
			if (serverResponse.DefaultCredential != null)
			{
				_defaultEncryptedCredential = serverResponse.DefaultCredential.Value.EncryptedCredential;
				_defaultEncryptedCredentialSet = true;
			}
			if (serverResponse.DriverCredentials != null)
			{
				foreach (var driverCredential in serverResponse.DriverCredentials)
				{
					// Add throws on a duplicate object id in the server response.
					_driverEncryptedCredentials.Add(driverCredential.ObjectId, driverCredential.EncryptedCredential);
				}
			}
			if (serverResponse.QueueCredentials != null)
			{
				foreach (var queueCredential in serverResponse.QueueCredentials)
				{
					_queueEncryptedCredentials.Add(queueCredential.ObjectId, queueCredential.EncryptedCredential);
				}
			}
		}

		internal ConfigureDriverHostParameters ToServerRequest()
		{
			var serverRequest = new ConfigureDriverHostParameters();
			// The set flag, not the value, decides whether the default is sent, so assigning null
			// through DefaultCredential sends an explicit empty credential instead of leaving the
			// server value alone.
			if (_defaultEncryptedCredentialSet)
				serverRequest.DefaultCredential = new ObjectCredential {EncryptedCredential = _defaultEncryptedCredential};
			if (_driverEncryptedCredentials.Any())
			{
				serverRequest.DriverCredentials = _driverEncryptedCredentials
					.Select(c => new ObjectCredential {ObjectId = c.Key, EncryptedCredential = c.Value})
					.ToArray();
			}
			if (_queueEncryptedCredentials.Any())
			{
				serverRequest.QueueCredentials = _queueEncryptedCredentials
					.Select(c => new ObjectCredential {ObjectId = c.Key, EncryptedCredential = c.Value})
					.ToArray();
			}
			return serverRequest;
		}

		public NetworkCredential DefaultCredential
		{
			get
			{
				return _defaultEncryptedCredential == null
					? null
					: Nordeno.Security.CredentialHelper.DecryptCredential(_defaultEncryptedCredential);
			}
			set
			{
				_defaultEncryptedCredential = value != null
					? Nordeno.Security.CredentialHelper.EncryptCredential(value)
					: null;
				_defaultEncryptedCredentialSet = true;
			}
		}

		public void SetDriverCredential(Guid driverId, NetworkCredential credential)
		{
			// A null credential is stored as a null entry rather than removing the key, so the
			// driver id is still sent in the request with an empty credential.
			_driverEncryptedCredentials[driverId] = credential != null
				? Nordeno.Security.CredentialHelper.EncryptCredential(credential)
				: null;
		}

		public bool TryGetDriverCredential(Guid driverId, out NetworkCredential credential)
		{
			credential = null;
			byte[] encryptedCredential;
			// Returns true for a present key even when its credential is null, letting callers
			// tell "cleared" from "never set".
			if (_driverEncryptedCredentials.TryGetValue(driverId, out encryptedCredential))
			{
				if (encryptedCredential != null)
					credential = Nordeno.Security.CredentialHelper.DecryptCredential(encryptedCredential);
				return true;
			}
			return false;
		}

		public void SetQueueCredential(Guid queueId, NetworkCredential credential)
		{
			_queueEncryptedCredentials[queueId] = credential != null
				? Nordeno.Security.CredentialHelper.EncryptCredential(credential)
				: null;
		}

		public bool TryGetQueueCredential(Guid queueId, out NetworkCredential credential)
		{
			credential = null;
			byte[] encryptedCredential;
			if (_queueEncryptedCredentials.TryGetValue(queueId, out encryptedCredential))
			{
				if (encryptedCredential != null)
					credential = Nordeno.Security.CredentialHelper.DecryptCredential(encryptedCredential);
				return true;
			}
			return false;
		}

		private byte[] _defaultEncryptedCredential;
		private bool _defaultEncryptedCredentialSet;
		private readonly Dictionary<Guid, byte[]> _driverEncryptedCredentials = new Dictionary<Guid, byte[]>();
		private readonly Dictionary<Guid, byte[]> _queueEncryptedCredentials = new Dictionary<Guid, byte[]>();
	}

	/// <summary>
	/// Update driver setup of a queue in several ways.
	/// <para/>
	/// Order of operations matter. All modifications are committed when calling <see cref="Commit"/>.
	/// </summary>
	public sealed class DriverSetupUpdater
	{
		internal DriverSetupUpdater(ServiceConnection connection)
		{
			_connection = connection;
		}

		/// <summary>
		/// Server will ignore errors like Driver not assigned to a queue, etc which don't affect overall result.
		/// </summary>
		public DriverSetupUpdater IgnoreMissingObjects(params Guid[] objectIds)
		{
			// Ids accumulate across calls and apply to the whole commit, not to the next command
			// only.
			_ignoreMissingObjectIds.AddRange(objectIds);
			return this;
		}

		public DriverSetupUpdater AssignDriverToAllQueues(params Guid[] driverIds)
		{
			// An empty id list adds no command, so calling this with no ids does nothing.
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.AssignDriver
				{
					Assign = true,
					DriverIds = driverIds,
				});
			}
			return this;
		}

		public DriverSetupUpdater AssignDriverToQueue(Guid queueId, params Guid[] driverIds)
		{
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.AssignDriver
				{
					Assign = true,
					QueueId = queueId,
					DriverIds = driverIds,
				});
			}
			return this;
		}

		public DriverSetupUpdater UnassignDriverFromAllQueues(params Guid[] driverIds)
		{
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.AssignDriver
				{
					Assign = false,
					DriverIds = driverIds
				});
			}
			return this;
		}

		public DriverSetupUpdater UnassignDriverFromQueue(Guid queueId, params Guid[] driverIds)
		{
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.AssignDriver
				{
					Assign = false,
					QueueId = queueId,
					DriverIds = driverIds,
				});
			}
			return this;
		}
		public DriverSetupUpdater EnableFilterDriver(params Guid[] driverIds)
		{
			_commands.Add(new UpdateDriverParameters.EnableFilterDriver
			{
				Enable = true,
				DriverIds = driverIds.Any() ? driverIds : null,
			});
			return this;
		}
		public DriverSetupUpdater DisableFilterDriver(params Guid[] driverIds)
		{
			_commands.Add(new UpdateDriverParameters.EnableFilterDriver
			{
				Enable = false,
				DriverIds = driverIds.Any() ? driverIds : null,
			});
			return this;
		}

		public DriverSetupUpdater EnableFilterDriverForDriver(Guid filterDriverId, params Guid[] driverIds)
		{
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.EnableFilterDriverForDriver
				{
					Enable = true,
					FilterDriverId = filterDriverId,
					DriverIds = driverIds,
				});
			}
			return this;
		}

		public DriverSetupUpdater DisableFilterDriverForDriver(Guid filterDriverId, params Guid[] driverIds)
		{
			if (driverIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.EnableFilterDriverForDriver
				{
					Enable = false,
					FilterDriverId = filterDriverId,
					DriverIds = driverIds,
				});
			}
			return this;
		}

		public DriverSetupUpdater EnableFilterDriverForQueue(Guid filterDriverId, params Guid[] queueIds)
		{
			if (queueIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.EnableFilterDriverForQueue
				{
					Enable = true,
					FilterDriverId = filterDriverId,
					QueueIds = queueIds,
				});
			}
			return this;
		}

		public DriverSetupUpdater DisableFilterDriverForQueue(Guid filterDriverId, params Guid[] queueIds)
		{
			if (queueIds.Any())
			{
				_commands.Add(new UpdateDriverParameters.EnableFilterDriverForQueue
				{
					Enable = false,
					FilterDriverId = filterDriverId,
					QueueIds = queueIds,
				});
			}
			return this;
		}

		/// <param name="waitForCompletion"> Return after modification completes. </param>
		/// <param name="timeout"> If <paramref name="waitForCompletion"/> is true, can be null for default timeout. </param>
		public void Commit(bool waitForCompletion = true, CancellationToken cancellationToken = default(CancellationToken),
		                   TimeSpan? timeout = default(TimeSpan?))
		{
			// Commands are sent in the order they were added; the server applies them in that
			// order.
			var request = new UpdateDriverParameters
			{
				Commands = _commands.ToArray(),
				WaitForCompletion = waitForCompletion,
			};

			_connection.DoRequest(service =>
			{
				// if the service is DuplexChannel which requires a callback then it will hang when using the synchronous
				// methods like ChannelFactory.EndOpen does here.
				// so make the operations asynchronous.
				var result = service.BeginControlServer(request, null, null);

				var serverTimeout = (timeout == null || timeout == TimeSpan.MaxValue) ? Timeout.InfiniteTimeSpan : timeout.Value;
				// Waits on whichever comes first, cancellation or the reply; with a null or
				// TimeSpan.MaxValue timeout the wait is unbounded and only cancellation can end it
				// early.
				var whichObject = WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle, result.AsyncWaitHandle}, serverTimeout);

				// Aborting the channel before throwing drops the pending call so EndControlServer
				// is never reached; cancellation is rethrown as OperationCanceledException ahead
				// of the timeout check, so a cancelled request never reports a timeout.
				if (cancellationToken.IsCancellationRequested || whichObject == WaitHandle.WaitTimeout)
				{
					((ICommunicationObject)service).Abort();
					cancellationToken.ThrowIfCancellationRequested();
					// Only reachable when WaitAny timed out, which needs a finite timeout, so
					// timeout.Value is non-null here.
					throw new TimeoutException($"The operation could not complete within allotted {timeout.Value}.");
				}

				// enclosing the 2 statements with an extra exception handler can catch those exceptions from operations before the
				// one executed in ControlServer, if any
				try
				{
					service.EndControlServer(result);
				}
				catch (FaultException<NoSuchObjectFaultContract> fault)
					when (_ignoreMissingObjectIds.Contains(fault.Detail.ObjectId))
				{
					System.Diagnostics.Trace.TraceWarning(fault.ToString());
				}
			}, timeout);
		}

		private readonly ServiceConnection _connection;
		private readonly List<UpdateDriverParameters.Command> _commands = new List<UpdateDriverParameters.Command>();
		private readonly List<Guid> _ignoreMissingObjectIds = new List<Guid>();
	}

	public struct QueueCreationInformation
	{
		public Guid DeviceId { get; set; }
		public Guid[] DriverIds { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public string Comment { get; set; }
		public bool NonBrowsable { get; set; }

		public RemoteInformation Remote { get; set; }

		public struct RemoteInformation
		{
			public Guid QueueId { get; set; }
			public string Host { get; set; }
			public int Port { get; set; }
		}
	}

	public sealed class QueueHealth
	{
		public bool DriverMisconfigured { get; internal set; }
	}

	public sealed class ServerHealth
	{
		public bool StorageCorrupted { get; internal set; }

		public bool UnexpectedShutdown { get; internal set; }
	}

	/// <summary>
	/// Ensure inner channel factory is orderly disposed even when service call fail.
	/// </summary>
	internal sealed class ServiceConnection
	{
		public ServiceConnection(string host, int port)
		{
			_channelFactory = Configuration.CreateServiceChannelFactory(host, port, DisabledServiceCallbackChannel.Singleton);
		}

		public void DoRequest(Action<IServiceContract> action, TimeSpan? timeout = default(TimeSpan?))
		{
			var channel = _channelFactory.CreateChannel();

			// The channel is created per request and closed when this block exits, so no
			// connection outlives a single DoRequest call; a Configurator holds only the factory.
			using (new AutoCloseChannel(channel))
			{
				if (Configuration.IsConnectionTracingEnabled)
					Print3d.ChannelTracer.Trace((ICommunicationObject)channel);

				if (timeout != null)
					((IContextChannel)channel).OperationTimeout = timeout.Value;

				try
				{
					action.Invoke(channel);
				}
				catch (FaultException<TimeoutFaultContract> fault)
				{
					throw new TimeoutException(fault.Message);
				}
				catch (FaultException<OperationCanceledFaultContract> fault)
				{
					throw new OperationCanceledException(fault.Message);
				}
				catch (FaultException<UnauthorizedAccessFaultContract> fault)
				{
					throw new UnauthorizedAccessException(fault.Message);
				}
				catch (FaultException<NoSuchObjectFaultContract> fault)
				{
					throw new KeyNotFoundException(fault.Message);
				}
				catch (FaultException<ServiceFaultContract> fault)
				{
					throw new InvalidOperationException(fault.Message);
				}
			}
		}

		private readonly DuplexChannelFactory<IServiceContract> _channelFactory;
	}
}
