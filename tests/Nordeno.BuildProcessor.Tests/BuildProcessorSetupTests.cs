/*
 * Exercises BuildProcessorSetup through its IBuildProcessorSetup and IBuildProcessorSetup3
 * interfaces, then checks the result on the shared fixture's server or through the fixture's
 * Configurator. The helpers register a driver from a temporary definition file, create a queue on
 * its own new device, and read dependent queues or a queue's drivers back as string ids. All
 * classes in the "server" xUnit collection share one fixture and do not run in parallel. Each test
 * makes its drivers, devices and queues under new GUIDs, so objects left behind by other tests do
 * not affect its assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Print3d;
using Xunit;

namespace Nordeno.BuildProcessor.Tests
{
    [Collection("server")]
    public sealed class BuildProcessorSetupTests(ServerFixture fixture)
    {
        private readonly IBuildProcessorSetup _setup = new BuildProcessorSetup();
        /// <summary>
        /// The cast throws InvalidCastException unless the setup object also implements
        /// IBuildProcessorSetup3.
        /// </summary>
        private IBuildProcessorSetup3 Setup3 => (IBuildProcessorSetup3)_setup;

        /// <summary>
        /// Writes a definition file carrying the class id, registers it, and returns the new driver
        /// id as a string.
        /// </summary>
        private string NewDriver(Guid classId) => _setup.RegisterDriver(ServerFixture.Definition(classId));
        /// <summary>
        /// Each call registers a new device under a random GUID string, so queues never share a
        /// device.
        /// </summary>
        private string NewQueue(string driverId, string name = "Queue") =>
            _setup.CreateQueue(name, _setup.RegisterDevice("Printer", Guid.NewGuid().ToString()), driverId);
        /// <summary>
        /// The interface takes and returns untyped object arrays, so the driver id is wrapped and
        /// each result is cast back to string.
        /// </summary>
        private string[] DependentQueues(string driverId) => Setup3.GetDependentQueues(new object[] { driverId }).Cast<string>().ToArray();
        /// <summary>
        /// Reads the queue's drivers straight from the server through the Configurator. The ids
        /// keep the server's order, which the order-sensitive assertions below rely on.
        /// </summary>
        private string[] DriversOf(string queueId) =>
            fixture.Configurator.GetDriverSetup(Guid.Parse(queueId)).Drivers.Select(d => d.Id.ToString()).ToArray();

        [Fact]
        public void GetSystemVersionIsTheAssemblyVersion()
        {
            Assert.Equal(typeof(BuildProcessorSetup).Assembly.GetName().Version.ToString(), _setup.GetSystemVersion());
        }

        [Fact]
        public void UnregisterDeviceRemovesItsQueues()
        {
            var deviceId = _setup.RegisterDevice("Printer", Guid.NewGuid().ToString());
            var queueId = _setup.CreateQueue("Queue", deviceId, NewDriver(Guid.NewGuid()));
            _setup.UnregisterDevice(deviceId);
            Assert.False(fixture.Server.Queues.ContainsKey(Guid.Parse(queueId)));
        }

        [Fact]
        public void UnregisterDriverRemovesItFromItsQueues()
        {
            var driverId = NewDriver(Guid.NewGuid());
            var queueId = NewQueue(driverId);
            // Before unregistering, the queue lists exactly the one driver it was created with.
            Assert.Equal(new[] { driverId }, DriversOf(queueId));
            _setup.UnregisterDriver(driverId);
            Assert.Empty(DriversOf(queueId));
        }

        [Fact]
        public void CreateQueueSendsTheNonBrowsableTagAsFlagAndDeleteQueueRemovesIt()
        {
            // The "[[NonBrowsable]]" tag in the name is expected to be cut out of the stored name
            // and sent as the NonBrowsable flag, leaving "Office" and true.
            var queueId = NewQueue(NewDriver(Guid.NewGuid()), "Office[[NonBrowsable]]");
            var stored = fixture.Server.Queues[Guid.Parse(queueId)];
            Assert.Equal(("Office", true), (stored.Name, stored.NonBrowsable));
            _setup.DeleteQueue(queueId);
            Assert.False(fixture.Server.Queues.ContainsKey(Guid.Parse(queueId)));
        }

        [Theory]
        [InlineData("A[[nonbrowsable]]B[[NonBrowsable]]", "AB[[NonBrowsable]]", true)]
        [InlineData("Plain [NonBrowsable]", "Plain [NonBrowsable]", false)]
        public void CreateQueueStripsOnlyTheFirstTagInAnyCase(string name, string storedName, bool nonBrowsable)
        {
            var stored = fixture.Server.Queues[Guid.Parse(NewQueue(NewDriver(Guid.NewGuid()), name))];
            Assert.Equal((storedName, nonBrowsable), (stored.Name, stored.NonBrowsable));
        }

        [Fact]
        public void AssignDriverAddsAndAnEmptyIdRemovesOnlyTheFunctionDriver()
        {
            // The queue starts with a driver of the Function class so the empty-id assignment
            // below has a function driver to remove.
            var functionDriverId = NewDriver(KnownDriverClass.Function);
            var otherDriverId = NewDriver(Guid.NewGuid());
            var queueId = NewQueue(functionDriverId);
            _setup.AssignDriver(queueId, otherDriverId);
            // Assigning adds after the existing driver rather than replacing it.
            Assert.Equal(new[] { functionDriverId, otherDriverId }, DriversOf(queueId));
            // An empty driver id removes only the Function-class driver and leaves the other
            // driver in place.
            _setup.AssignDriver(queueId, "");
            Assert.Equal(new[] { otherDriverId }, DriversOf(queueId));
        }

        [Fact]
        public void GetDependentAndBusyQueues()
        {
            var driverId = NewDriver(Guid.NewGuid());
            var queueId = NewQueue(driverId);
            var idleQueueId = NewQueue(driverId);
            // Both sides are sorted because the order of dependent queues is not under test.
            Assert.Equal(new[] { queueId, idleQueueId }.Order(), DependentQueues(driverId).Order());
            // Starting the driver on one queue only is meant to mark that queue as busy and leave
            // the other idle.
            fixture.Configurator.StartDriver(Guid.Parse(queueId), Guid.Parse(driverId));
            // A null argument is passed, so the busy queues are not filtered by driver.
            Assert.Contains(queueId, Setup3.GetBusyQueues(null).Cast<string>());
            Assert.DoesNotContain(idleQueueId, Setup3.GetBusyQueues(null).Cast<string>());
        }

        [Fact]
        public void UnassignDriverRemovesItFromAllQueues()
        {
            var driverId = NewDriver(Guid.NewGuid());
            var queueId = NewQueue(NewDriver(Guid.NewGuid()));
            // The driver reaches the first queue by a later assignment and the second queue by
            // creation, so the unassign call must handle both.
            _setup.AssignDriver(queueId, driverId);
            NewQueue(driverId);
            Setup3.UnassignDriver(driverId);
            Assert.Empty(DependentQueues(driverId));
        }

        [Fact]
        public void MalformedUnknownAndFailedRequestsThrow()
        {
            // Each malformed id is expected to fail with FormatException before any lookup. "{1}"
            // has braces but is not a GUID.
            Assert.Throws<FormatException>(() => _setup.DeleteQueue("not a guid"));
            Assert.Throws<FormatException>(() => _setup.AssignDriver("not a guid", ""));
            Assert.Throws<FormatException>(() => Setup3.GetDependentQueues(new object[] { "{1}" }));
            // The id is sent in braces ("B" format), but the message must contain the plain
            // hyphenated form. This shows the id is parsed before it is reported.
            var error = Assert.Throws<KeyNotFoundException>(() => _setup.DeleteQueue(Guid.Empty.ToString("B")));
            Assert.Contains(Guid.Empty.ToString(), error.Message);
            Assert.Throws<KeyNotFoundException>(() => _setup.UnregisterDevice(Guid.NewGuid().ToString()));
            // A definition path that does not exist is expected to fail with
            // InvalidOperationException, not a file exception.
            Assert.Throws<InvalidOperationException>(() => _setup.RegisterDriver(Path.Combine(Path.GetTempPath(), "missing.xml")));
        }

        [Fact]
        public void UnknownDriversAreToleratedWhereTheyMayBeGone()
        {
            // Unlike unknown devices and queues, unknown driver ids must not throw, so neither
            // call is wrapped in Assert.Throws.
            _setup.UnregisterDriver(Guid.NewGuid().ToString());
            Setup3.UnassignDriver(Guid.NewGuid().ToString());
        }
    }
}
