/*
 * Exposes a COM-creatable setup object that passes each call to a Print3dService.Configurator. It
 * converts string ids from COM clients into GUIDs, and converts the GUIDs the configurator returns
 * back into strings. Each instance creates its own configurator, fixed to localhost port 45118,
 * and every method uses it. Ids are parsed with Guid.Parse, so a malformed id string throws before
 * the configurator is reached. Queue creation strips a marker from the queue name to set a
 * non-browsable flag. Driver changes either unassign the driver or build a driver setup update
 * that ends in Commit.
 */
using Nordeno.Reflection;
using System;
using System.Linq;

namespace Nordeno
{
    /// <summary>
    /// No class interface is generated, so COM clients reach the object through
    /// IBuildProcessorSetup by default. The fixed CLSID and ProgId are how clients create it, so
    /// changing either changes how it is found.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.CLSCompliant(true)]
    [System.Runtime.InteropServices.Guid("6D6E8700-3103-4F69-A86E-668DA6B65492")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComDefaultInterface(typeof(IBuildProcessorSetup))]
    [System.Runtime.InteropServices.ProgId("Nordeno.BuildProcessor.Setup")]
    public sealed class BuildProcessorSetup : IBuildProcessorSetup, IBuildProcessorSetup3
    {
        /// <summary>
        /// A caller may embed this marker anywhere in a queue name passed to CreateQueue. It is
        /// matched case-insensitively and removed before the name is stored.
        /// </summary>
        private const string _nonBrowsableQueueTag = "[[NonBrowsable]]";

        /// <summary>
        /// Host and port are fixed, so every call from this object goes to a service on the local
        /// machine.
        /// </summary>
        private readonly Print3dService.Configurator _configurator =
            new Print3dService.Configurator("localhost", 45118);

        /// <summary>
        /// COM activation through the ProgId needs a public parameterless constructor.
        /// </summary>
        public BuildProcessorSetup()
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////

        private Print3dService.Configurator Configurator { get { return _configurator; } }

        /////////////////////////////////////////////////////////////////////////////////////

        private static bool TryExtractTag(ref string name, string tag)
        {
            // The ordinal, case-insensitive search finds "[[nonbrowsable]]" in
            // "Lab[[nonbrowsable]]" at index 3.
            var index = name.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                // Only the first occurrence is removed, so "Lab[[NonBrowsable]]" becomes "Lab".
                // Surrounding spaces and any second copy of the tag stay in the name.
                name = name.Remove(index, tag.Length);
                return true;
            }
            // When the tag is absent, name is left exactly as passed.
            return false;
        }

        /////////////////////////////////////////////////////////////////////////////////////

        string IBuildProcessorSetup.RegisterDevice(string name, string modelId) => Configurator.RegisterDevice(
            new Print3dService.DeviceCreationInformation { Name = name, ModelId = Guid.Parse(modelId) }).ToString();

        /////////////////////////////////////////////////////////////////////////////////////

        void IBuildProcessorSetup.UnregisterDevice(string deviceId) => Configurator.UnregisterDevice(Guid.Parse(deviceId));

        /////////////////////////////////////////////////////////////////////////////////////

        string IBuildProcessorSetup.RegisterDriver(string driverDefinitionFile) =>
            Configurator.RegisterDriver(driverDefinitionFile).ToString();

        /////////////////////////////////////////////////////////////////////////////////////

        void IBuildProcessorSetup.UnregisterDriver(string driverId) => Configurator.UnregisterDriver(Guid.Parse(driverId), true);

        /////////////////////////////////////////////////////////////////////////////////////

        void IBuildProcessorSetup.AssignDriver(string queueId, string driverId)
        {
            // The queue id is parsed first, so a malformed queue id throws even when the call only
            // unassigns.
            var parsedQueueId = Guid.Parse(queueId);
            // A null or empty driverId removes the queue's driver. Any other value is parsed and
            // assigned as the queue's single driver in one committed update.
            if (string.IsNullOrEmpty(driverId))
                Configurator.UnassignFunctionDriver(parsedQueueId, true);
            else
                Configurator.UpdateDriverSetup()
                    .AssignDriverToQueue(parsedQueueId, new[] { Guid.Parse(driverId) })
                    .Commit();
        }

        /////////////////////////////////////////////////////////////////////////////////////

        string IBuildProcessorSetup.CreateQueue(string name, string deviceId, string driverId)
        {
            // The flag must be computed before the initializer below reads name, because
            // TryExtractTag rewrites name through ref.
            var isNonBrowsable = TryExtractTag(ref name, _nonBrowsableQueueTag); // Name can change here!
            // Exactly one driver is passed. The new queue's GUID is returned in the default
            // hyphenated form that Guid.ToString produces.
            return Configurator.RegisterQueue(new Print3dService.QueueCreationInformation
                {
                    DeviceId = Guid.Parse(deviceId),
                    DriverIds = new Guid[] { Guid.Parse(driverId) },
                    Name = name,
                    NonBrowsable = isNonBrowsable,
                }).ToString();
        }

        /////////////////////////////////////////////////////////////////////////////////////

        void IBuildProcessorSetup.DeleteQueue(string queueId) => Configurator.UnregisterQueue(Guid.Parse(queueId));

        /////////////////////////////////////////////////////////////////////////////////////

        string IBuildProcessorSetup.GetSystemVersion() => AssemblyHelper.GetAssemblyVersion(GetType()).ToString();

        /////////////////////////////////////////////////////////////////////////////////////

        Array IBuildProcessorSetup3.GetDependentQueues(Array driverIds) =>
            Configurator.GetDependentQueues(driverIds.Cast<string>().Select(id => Guid.Parse(id))).Select(id => id.ToString()).ToArray<object>();

        /////////////////////////////////////////////////////////////////////////////////////

        Array IBuildProcessorSetup3.GetBusyQueues(Array driverIds) =>
            Configurator.GetBusyQueues(driverIds?.Cast<string>().Select(id => Guid.Parse(id))).Select(id => id.ToString()).ToArray<object>();

        /////////////////////////////////////////////////////////////////////////////////////

        void IBuildProcessorSetup3.UnassignDriver(string driverId)
        {
            // Parsing before the update is built means a malformed id throws without starting an
            // update.
            var driverGuid = Guid.Parse(driverId);
            // The same driver id is given to IgnoreMissingObjects and to
            // UnassignDriverFromAllQueues, and both steps are applied together by the single
            // Commit.
            Configurator.UpdateDriverSetup()
                .IgnoreMissingObjects(new[] { driverGuid })
                .UnassignDriverFromAllQueues(new[] { driverGuid })
                .Commit();
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
