/*
 * Drives the Configurator client directly, mostly against the shared server on port 45118, to
 * check what it reads back from and writes to the server. The updater test and the health test
 * each start a private server on their own port. They do this because server-wide changes and a
 * prepared startup marker must not reach the shared server. Objects are registered under new GUIDs
 * per test, and direct server state is read through the fixture where the client has no query. The
 * tracing test changes process-wide settings and restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Print3d;
using Print3dService;
using Xunit;

namespace Nordeno.BuildProcessor.Tests
{
    [Collection("server")]
    public sealed class ConfiguratorTests(ServerFixture fixture)
    {
        private readonly Configurator _configurator = fixture.Configurator;

        [Fact]
        public void GetDriverSetupOfServerAndQueue()
        {
            var classId = Guid.NewGuid();
            var driverId = _configurator.NewDriver(classId);
            var queueId = _configurator.NewQueue(driverId);
            // A second driver of the same class is registered but not assigned. Single on the id
            // shows ids stay distinct within a class, and the queue setup must leave this driver
            // out.
            _configurator.NewDriver(classId);
            var driver = _configurator.GetDriverSetup().Drivers.Single(d => d.Id == driverId);
            // The expected tuple (classId, true) means a newly registered driver keeps its class
            // id and starts enabled.
            Assert.Equal((classId, true), (driver.ClassId, driver.Enabled));
            Assert.Equal(new[] { driverId }, _configurator.GetDriverSetup(queueId).Drivers.Select(d => d.Id));
        }

        [Fact]
        public void DriverSetupUpdaterCommitsItsCommandsInOrder()
        {
            // Uses a private server on port 45119 because assigning to all queues and disabling
            // the filter driver act server-wide and would alter the shared server's queues.
            using var server = Print3dServer.Server.Start(45119);
            var configurator = new Configurator("localhost", 45119);
            var filterId = configurator.NewDriver(Guid.NewGuid());
            var driverId = configurator.NewDriver(Guid.NewGuid());
            var queueId = configurator.NewQueue(filterId);
            // The commands are applied in order when Commit runs. The queue exclusion is added and
            // then removed, so it must leave nothing behind.
            configurator.UpdateDriverSetup()
                .AssignDriverToAllQueues(driverId)
                .DisableFilterDriver()
                .DisableFilterDriver(driverId)
                .DisableFilterDriverForDriver(filterId, driverId)
                .DisableFilterDriverForQueue(filterId, queueId)
                .EnableFilterDriverForQueue(filterId, queueId)
                .Commit();
            var newQueueId = configurator.NewQueue(filterId);
            // The queue created after the commit also gets driverId, so the all-queues assignment
            // reaches queues created later.
            Assert.Equal(new[] { filterId, driverId }, configurator.GetDriverSetup(newQueueId).Drivers.Select(d => d.Id));
            var setup = configurator.GetDriverSetup(queueId);
            Assert.Equal(new[] { filterId, driverId }, setup.Drivers.Select(d => d.Id));
            Assert.False(setup.FilterDriverEnabled);
            // [true, false] follows from the commands: the filter driver stays enabled, and
            // DisableFilterDriver(driverId) disabled the other driver.
            Assert.Equal(new[] { true, false }, setup.Drivers.Select(d => d.Enabled));
            // First is the filter driver, per the order asserted above. Its driver exclusion comes
            // from DisableFilterDriverForDriver.
            Assert.Equal(new[] { driverId }, setup.Drivers.First().ExcludedDriverIds);
            Assert.Empty(setup.Drivers.First().ExcludedQueueIds);
        }

        [Fact]
        public void CommitCancelledOrOverMissingObjects()
        {
            var driverId = _configurator.NewDriver(Guid.NewGuid());
            var missingId = Guid.NewGuid();
            var queueId = _configurator.NewQueue(driverId);
            // The token is already cancelled, so Commit is expected to throw
            // OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => _configurator.UpdateDriverSetup()
                .AssignDriverToQueue(queueId, driverId).Commit(cancellationToken: new CancellationToken(true)));
            // Unassigning a driver id the server does not know fails the commit with
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => _configurator.UpdateDriverSetup().UnassignDriverFromQueue(queueId, missingId).Commit());
            // The same command succeeds once IgnoreMissingObjects lists that id.
            _configurator.UpdateDriverSetup().IgnoreMissingObjects(missingId).UnassignDriverFromQueue(queueId, missingId).Commit();
        }

        [Fact]
        public void RegisterQueueRedirectingToARemoteQueue()
        {
            var driverId = _configurator.NewDriver(Guid.NewGuid());
            var remote = new QueueCreationInformation.RemoteInformation { QueueId = Guid.NewGuid(), Host = "printhost", Port = 45120 };
            var queueId = _configurator.RegisterQueue(new QueueCreationInformation
            {
                DeviceId = _configurator.RegisterDevice(new DeviceCreationInformation { Name = "Printer" }),
                DriverIds = new[] { driverId },
                Name = "Remote",
                Remote = remote,
            });
            // A queue registered with Remote set is stored as a RemoteQueueCreationDto, with the
            // remote queue id, host and port copied from the request.
            var stored = Assert.IsType<RemoteQueueCreationDto>(fixture.Server.Queues[queueId]);
            Assert.Equal((remote.QueueId, remote.Host, remote.Port, "Remote"), (stored.QueueId, stored.Host, stored.Port, stored.Name));
        }

        [Fact]
        public void StartDriverMakesTheQueueBusyUntilStopDriver()
        {
            var driverId = _configurator.NewDriver(Guid.NewGuid());
            var queueId = _configurator.NewQueue(driverId);
            // The busy state set through the Configurator must be visible through a separate
            // BuildProcessorSetup instance.
            IBuildProcessorSetup3 setup = new BuildProcessorSetup();
            // Filters the busy queues by this test's driver, so busy queues from other tests
            // sharing the server are not counted.
            var busyQueues = () => setup.GetBusyQueues(new object[] { driverId.ToString() });
            _configurator.StartDriver(queueId, driverId);
            Assert.Equal(new object[] { queueId.ToString() }, busyQueues());
            _configurator.StopDriver(queueId, driverId);
            Assert.Empty(busyQueues());
            // Starting a driver that is registered but not assigned to the queue is expected to
            // fail with KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => _configurator.StartDriver(queueId, _configurator.NewDriver(Guid.NewGuid())));
        }

        [Fact]
        public void EnsureMayModifyDirectory()
        {
            _configurator.EnsureMayModifyDirectory(Path.GetTempPath());
            // A directory under the temp path that was never created is rejected with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => _configurator.EnsureMayModifyDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }

        [Fact]
        public void DriverHostCredentialsRoundTrip()
        {
            var driverId = Guid.NewGuid();
            var clearedDriverId = Guid.NewGuid();
            var queueId = Guid.NewGuid();
            var information = new DriverHostStartupInformation { DefaultCredential = new NetworkCredential("host", "secret", "domain") };
            information.SetDriverCredential(driverId, new NetworkCredential("driver", "pass"));
            // Setting a null credential still records an entry. The lookup below succeeds but
            // yields null.
            information.SetDriverCredential(clearedDriverId, null);
            information.SetQueueCredential(queueId, new NetworkCredential("queue", "word"));
            _configurator.SetDriverHostStartupInformation(information);

            var stored = _configurator.GetDriverHostStartupInformation();
            var credential = stored.DefaultCredential;
            Assert.Equal(("host", "secret", "domain"), (credential.UserName, credential.Password, credential.Domain));
            Assert.True(stored.TryGetDriverCredential(driverId, out credential));
            Assert.Equal(("driver", "pass"), (credential.UserName, credential.Password));
            Assert.True(stored.TryGetDriverCredential(clearedDriverId, out credential));
            Assert.Null(credential);
            // Driver and queue credentials are looked up separately, so the queue's id is not
            // found among driver credentials.
            Assert.False(stored.TryGetDriverCredential(queueId, out _));
            Assert.True(stored.TryGetQueueCredential(queueId, out credential));
            Assert.Equal("queue", credential.UserName);
        }

        [Fact]
        public void ServerAndQueueHealth()
        {
            // The marker file for port 45121 is written before this server starts, so the server
            // reports an unexpected shutdown.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "print3d-server-45121.running"), "");
            using var server = Print3dServer.Server.Start(45121);
            var configurator = new Configurator("localhost", 45121);
            // Querying with acknowledge set returns the flag and clears it, so the next query
            // reports false.
            Assert.True(configurator.QueryServerHealth(acknowledge: true).UnexpectedShutdown);
            var health = configurator.QueryServerHealth();
            Assert.Equal((false, false), (health.UnexpectedShutdown, health.StorageCorrupted));

            var definition = ServerFixture.Definition(Guid.NewGuid());
            var queueId = configurator.NewQueue(configurator.RegisterDriver(definition));
            Assert.False(configurator.CheckQueueHealth(queueId).DriverMisconfigured);
            // Removing the definition file after registration makes the queue's driver count as
            // misconfigured.
            File.Delete(definition);
            Assert.True(configurator.CheckQueueHealth(queueId).DriverMisconfigured);
        }

        [Fact]
        public void QueryValidDriversLeavesOutDriversWithoutDefinition()
        {
            var definition = ServerFixture.Definition(Guid.NewGuid());
            var goneDriverId = _configurator.RegisterDriver(definition);
            var driverId = _configurator.NewDriver(Guid.NewGuid());
            File.Delete(definition);
            var validDrivers = _configurator.QueryValidDrivers();
            Assert.Contains(driverId, validDrivers);
            Assert.DoesNotContain(goneDriverId, validDrivers);
        }

        [Fact]
        public void DefaultSecurityDescriptors()
        {
            // No driver ids are passed, so the queue is created with an empty driver list.
            var queueId = _configurator.NewQueue();
            var descriptors = new[]
            {
                _configurator.QueryDefaultServerSecurityDescriptorSddlForm(),
                _configurator.QueryDefaultQueueSecurityDescriptorSddlForm(queueId),
                _configurator.QueryDefaultJobSecurityDescriptorSddlForm(queueId, Guid.NewGuid()),
            };
            // Each descriptor is in SDDL form, starting with an owner ("O:") part. The distinct
            // count of 3 shows server, queue and job descriptors differ.
            Assert.All(descriptors, d => Assert.StartsWith("O:", d));
            Assert.Equal(3, descriptors.Distinct().Count());
            Assert.Throws<KeyNotFoundException>(() => _configurator.QueryDefaultQueueSecurityDescriptorSddlForm(Guid.NewGuid()));
            // Guid.Empty as the queue id fails with InvalidOperationException rather than the
            // KeyNotFoundException an unknown queue gives.
            Assert.Throws<InvalidOperationException>(() => _configurator.QueryDefaultJobSecurityDescriptorSddlForm(Guid.Empty, Guid.NewGuid()));
        }

        [Fact]
        public void ConnectionTracingWritesTheChannelLifecycle()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            // Tracing and the listener are global to the process, so both are reset in the finally
            // block to keep other tests' output clean.
            Configuration.IsConnectionTracingEnabled = true;
            try
            {
                _configurator.QueryValidDrivers();
            }
            finally
            {
                Configuration.IsConnectionTracingEnabled = false;
                Trace.Listeners.Remove(listener);
            }
            // (?s) lets . span newlines, so the pattern only requires the open and close steps and
            // the shared server's endpoint to appear in this order.
            Assert.Matches("(?s)OPENING.*net.tcp://localhost:45118.*OPENED.*CLOSING.*CLOSED", trace.ToString());
        }
    }
}
