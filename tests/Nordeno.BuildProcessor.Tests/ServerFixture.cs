/*
 * Starts one server on port 45118 and a Configurator connected to it. xUnit creates them once for
 * the "server" collection and disposes the server after its last test. Helpers write driver
 * definition files and register drivers and queues on top of that shared server.
 */
using System;
using System.IO;
using Print3dService;
using Xunit;

namespace Nordeno.BuildProcessor.Tests
{
    /// <summary>
    /// The server stand-in on port 45118, where BuildProcessorSetup connects, for every test.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly Print3dServer.Server Server = Print3dServer.Server.Start(45118);
        public readonly Configurator Configurator = new Configurator("localhost", 45118);

        public void Dispose() => Server.Dispose();

        /// <summary>
        /// GetTempFileName creates a unique empty file, which is overwritten with a Driver element
        /// carrying the class id. Callers may delete the file later to make its driver lose its
        /// definition.
        /// </summary>
        public static string Definition(Guid classId)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, $"<Driver ClassId=\"{classId}\" />");
            return path;
        }
    }

    /// <summary>
    /// Links the collection name used by the test classes to the shared fixture.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    public static class ConfiguratorExtensions
    {
        public static Guid NewDriver(this Configurator configurator, Guid classId) =>
            configurator.RegisterDriver(ServerFixture.Definition(classId));

        /// <summary>
        /// Each queue gets a new device. With no driver ids, params passes an empty array.
        /// </summary>
        public static Guid NewQueue(this Configurator configurator, params Guid[] driverIds) =>
            configurator.RegisterQueue(new QueueCreationInformation
            {
                DeviceId = configurator.RegisterDevice(new DeviceCreationInformation { Name = "Printer" }),
                DriverIds = driverIds,
                Name = "Queue",
            });
    }
}
