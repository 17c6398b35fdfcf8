using System;
using System.Runtime.InteropServices;

namespace Nordeno
{
    /// <summary>
    /// Kept separate so the original interface's GUID and layout stay unchanged. Arrays are
    /// SAFEARRAYs of VARIANT, and every element must hold a GUID string.
    /// </summary>
    [ComVisible(true)]
    [CLSCompliant(true)]
    [Guid("C45C8199-1CC2-4E1C-A2D9-19F81476E5A6")] // dont' change.
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBuildProcessorSetup3
    {
        /// <summary>
        /// Finds the dependent queues of the specified <paramref name="driverIds"/>.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        Array GetDependentQueues(
                [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] Array driverIds);

        /// <summary>
        /// Obtains all queues, if <paramref name="driverIds"/> is <c>null</c>; otherwise
        /// queues depend on the specified <paramref name="driverIds"/> are filtered out.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        Array GetBusyQueues(
                [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] Array driverIds);

        /// <summary>
        /// Unassigns the driver <paramref name="driverId"/> from all queues.
        /// </summary>
        void UnassignDriver(string driverId);
    }
}
