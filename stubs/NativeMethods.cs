// Stand-in for the Win32 (setupapi, hid, kernel32) and C runtime functions and types that
// Solo8HidManager calls. There is no Windows HID stack here: the one HID device present is the
// SimulatedCamera that is attached, if any. Only what the manager calls is here, under the Win32
// names and parameter order. ReadFile blocks until the camera's next report and completes at once;
// CancelIo, CloseHandle or an unplugged camera make it fail.
namespace HidManager;

using System;
using System.Runtime.InteropServices;
using System.Threading;

public struct _SP_DEVICE_INTERFACE_DATA
{
    public uint cbSize;
    public Guid InterfaceClassGuid;
    public uint Flags;
    public ulong Reserved;
}

public unsafe struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
{
    public uint cbSize;
    public fixed char DevicePath[1];
}

public struct _HIDD_ATTRIBUTES
{
    public uint Size;
    public ushort VendorID;
    public ushort ProductID;
    public ushort VersionNumber;
}

public unsafe struct _OVERLAPPED
{
    public ulong Internal;
    public ulong InternalHigh;
    public uint Offset;
    public uint OffsetHigh;
    public void* hEvent;
}

public static unsafe class NativeMethods
{
    private const uint ERROR_INVALID_HANDLE = 6;
    private const uint ERROR_FILE_NOT_FOUND = 2;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint ERROR_NO_MORE_ITEMS = 259;
    private const uint ERROR_OPERATION_ABORTED = 995;
    private const uint ERROR_DEVICE_NOT_CONNECTED = 1167;

    private static readonly Guid HidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");

    [ThreadStatic]
    private static uint lastError;

    /// <summary>An open handle on the simulated camera.</summary>
    private class DeviceHandle
    {
        public SimulatedCamera Camera;
        public volatile bool Closed;
        public volatile bool Cancelled;
    }

    private static void* NewHandle(object target)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(target)).ToPointer();
    }

    private static object Target(void* handle)
    {
        return handle == null || handle == (void*)-1 ? null : GCHandle.FromIntPtr((IntPtr)handle).Target;
    }

    private static int Fail(uint error)
    {
        lastError = error;
        return 0;
    }

    public static uint GetLastError()
    {
        return lastError;
    }

    public static void HidD_GetHidGuid(Guid* hidGuid)
    {
        *hidGuid = HidGuid;
    }

    /// <summary>The device information set: the camera attached now, if any.</summary>
    public static void* SetupDiGetClassDevsW(Guid* classGuid, char* enumerator, void* hwndParent, uint flags)
    {
        SimulatedCamera camera = SimulatedCamera.Attached;
        return NewHandle(camera == null || *classGuid != HidGuid ? new SimulatedCamera[0] : new[] { camera });
    }

    public static int SetupDiEnumDeviceInterfaces(void* deviceInfoSet, void* deviceInfoData, Guid* interfaceClassGuid, uint memberIndex, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData)
    {
        if (memberIndex >= ((SimulatedCamera[])Target(deviceInfoSet)).Length)
        {
            return Fail(ERROR_NO_MORE_ITEMS);
        }
        deviceInterfaceData->InterfaceClassGuid = *interfaceClassGuid;
        deviceInterfaceData->Reserved = memberIndex;
        return 1;
    }

    /// <summary>
    /// Unlike setupapi, which rejects a detail buffer whose cbSize is wrong with
    /// ERROR_INVALID_USER_BUFFER, this stub never reads cbSize and checks only
    /// deviceInterfaceDetailDataSize.
    /// </summary>
    public static int SetupDiGetDeviceInterfaceDetailW(void* deviceInfoSet, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData, _SP_DEVICE_INTERFACE_DETAIL_DATA_W* deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, uint* requiredSize, void* deviceInfoData)
    {
        string path = ((SimulatedCamera[])Target(deviceInfoSet))[(int)deviceInterfaceData->Reserved].DevicePath;
        uint size = (uint)(sizeof(uint) + (path.Length + 1) * sizeof(char));
        if (requiredSize != null)
        {
            *requiredSize = size;
        }
        if (deviceInterfaceDetailData == null || deviceInterfaceDetailDataSize < size)
        {
            return Fail(ERROR_INSUFFICIENT_BUFFER);
        }
        char* target = deviceInterfaceDetailData->DevicePath;
        foreach (char c in path)
        {
            *target++ = c;
        }
        *target = '\0';
        return 1;
    }

    public static int SetupDiDestroyDeviceInfoList(void* deviceInfoSet)
    {
        GCHandle.FromIntPtr((IntPtr)deviceInfoSet).Free();
        return 1;
    }

    /// <summary>Opens the attached camera by its device path; INVALID_HANDLE_VALUE otherwise.</summary>
    public static void* CreateFileW(string fileName, uint desiredAccess, uint shareMode, void* securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile)
    {
        SimulatedCamera camera = SimulatedCamera.Attached;
        if (camera == null || camera.DevicePath != fileName)
        {
            Fail(ERROR_FILE_NOT_FOUND);
            return (void*)-1;
        }
        return NewHandle(new DeviceHandle { Camera = camera });
    }

    /// <summary>
    /// hid.dll also fills VersionNumber; this stub leaves it and Size as the caller set them.
    /// </summary>
    public static int HidD_GetAttributes(void* hidDeviceObject, _HIDD_ATTRIBUTES* attributes)
    {
        if (Target(hidDeviceObject) is not DeviceHandle device)
        {
            return Fail(ERROR_INVALID_HANDLE);
        }
        attributes->VendorID = (ushort)device.Camera.Number("VendorID", 16);
        attributes->ProductID = (ushort)device.Camera.Number("ProductID", 16);
        return 1;
    }

    public static void* CreateEventW(void* eventAttributes, int manualReset, int initialState, char* name)
    {
        return NewHandle(new EventWaitHandle(initialState != 0, manualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset));
    }

    public static void* malloc(ulong size)
    {
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    public static void free(void* memory)
    {
        Marshal.FreeHGlobal((IntPtr)memory);
    }

    /// <summary>
    /// The handle fails when it was closed or cancelled, or when its camera is no longer the one
    /// attached (the cable was pulled).
    /// </summary>
    private static DeviceHandle Usable(void* file)
    {
        DeviceHandle device = Target(file) as DeviceHandle;
        if (device == null)
        {
            lastError = ERROR_INVALID_HANDLE;
        }
        else if (device.Closed || device.Cancelled)
        {
            device.Cancelled = false;
            lastError = ERROR_OPERATION_ABORTED;
        }
        else if (device.Camera != SimulatedCamera.Attached)
        {
            lastError = ERROR_DEVICE_NOT_CONNECTED;
        }
        else
        {
            return device;
        }
        return null;
    }

    private static int Complete(uint bytes, uint* transferred, _OVERLAPPED* overlapped)
    {
        if (transferred != null)
        {
            *transferred = bytes;
        }
        if (overlapped != null)
        {
            overlapped->Internal = 0;
            overlapped->InternalHigh = bytes;
        }
        return 1;
    }

    /// <summary>
    /// Completes before returning even when an OVERLAPPED is given. Win32 on an overlapped handle
    /// may instead return 0 with ERROR_IO_PENDING and signal hEvent later; here hEvent is never
    /// set.
    /// </summary>
    public static int ReadFile(void* file, void* buffer, uint numberOfBytesToRead, uint* numberOfBytesRead, _OVERLAPPED* overlapped)
    {
        Thread.Sleep(1);
        DeviceHandle device = Usable(file);
        if (device == null)
        {
            return 0;
        }
        byte[] report = device.Camera.NextInputReport();
        uint length = Math.Min(numberOfBytesToRead, (uint)report.Length);
        Marshal.Copy(report, 0, (IntPtr)buffer, (int)length);
        return Complete(length, numberOfBytesRead, overlapped);
    }

    public static int WriteFile(void* file, void* buffer, uint numberOfBytesToWrite, uint* numberOfBytesWritten, _OVERLAPPED* overlapped)
    {
        DeviceHandle device = Usable(file);
        if (device == null)
        {
            return 0;
        }
        byte[] report = new byte[numberOfBytesToWrite];
        Marshal.Copy((IntPtr)buffer, report, 0, report.Length);
        device.Camera.OutputReport(report);
        return Complete(numberOfBytesToWrite, numberOfBytesWritten, overlapped);
    }

    /// <summary>
    /// The wait flag is ignored. Win32 would block on a pending operation when it is nonzero, but
    /// nothing is ever pending here.
    /// </summary>
    public static int GetOverlappedResult(void* file, _OVERLAPPED* overlapped, uint* numberOfBytesTransferred, int wait)
    {
        *numberOfBytesTransferred = (uint)overlapped->InternalHigh;
        return overlapped->Internal == 0 ? 1 : Fail((uint)overlapped->Internal);
    }

    /// <summary>
    /// Win32 CancelIo aborts only I/O already pending from the calling thread. Here the flag
    /// instead fails the next ReadFile or WriteFile on the handle with ERROR_OPERATION_ABORTED,
    /// whenever that call starts.
    /// </summary>
    public static int CancelIo(void* file)
    {
        if (Target(file) is not DeviceHandle device)
        {
            return Fail(ERROR_INVALID_HANDLE);
        }
        device.Cancelled = true;
        return 1;
    }

    public static int CloseHandle(void* handle)
    {
        object target = Target(handle);
        if (target == null)
        {
            return Fail(ERROR_INVALID_HANDLE);
        }
        if (target is DeviceHandle device)
        {
            device.Closed = true;
        }
        (target as IDisposable)?.Dispose();
        GCHandle.FromIntPtr((IntPtr)handle).Free();
        return 1;
    }
}
