/*
 * Declares the late-bound COM contract that BuildProcessorSetup exposes by default. It covers
 * registering and unregistering devices and drivers, assigning drivers to queues, creating and
 * deleting queues, and reading the system version. Every id crosses the boundary as a string,
 * which the implementation parses as a GUID and returns in GUID string form.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordeno
{
    /// <summary>
    /// Clients bind to these members by name at run time through IDispatch, so renaming a member or
    /// changing a signature breaks existing callers.
    /// </summary>
    [ComVisible(true)]
    [CLSCompliant(true)]
    [Guid("45BDDCE5-03F5-43A4-BB2C-8601BD44CEA1")] // don't change, can break 3rd party code.
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBuildProcessorSetup
    {
        /////////////////////////////////////////////////////////////////////////////////////

        string RegisterDevice(string name, string modelId);

        /////////////////////////////////////////////////////////////////////////////////////

        void UnregisterDevice(string deviceId);

        /////////////////////////////////////////////////////////////////////////////////////

        string RegisterDriver(string driverDefinitionFile);

        /////////////////////////////////////////////////////////////////////////////////////

        void UnregisterDriver(string driverId);

        /////////////////////////////////////////////////////////////////////////////////////

        void AssignDriver(string queueId, string driverId);

        /////////////////////////////////////////////////////////////////////////////////////

        string CreateQueue(string name, string deviceId, string driverId);

        /////////////////////////////////////////////////////////////////////////////////////

        void DeleteQueue(string queueId);

        /////////////////////////////////////////////////////////////////////////////////////

        string GetSystemVersion();

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
