/*
 * Drives a camera over a Windows HID interface. Connect uses SetupAPI to find the device and opens
 * it for overlapped I/O. A background input thread then reads every input report, decodes it by
 * its select code into cached fields, and wakes waiting callers with Monitor.PulseAll on one lock
 * per group of fields. The Get methods request a status or information report when their cache is
 * not valid or has been cleared, then wait with a timeout for the input thread to fill it. One
 * worker at a time either reads all information strings or erases and programs EEPROM sectors page
 * by page, polling the EEPROM status the input thread decodes; progress and completion are posted
 * through AsyncOperation, and Disconnect stops the input thread before releasing native resources.
 */
namespace HidManager;

using System;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public partial class Solo8HidManager : IDisposable
{

    /// <summary>
    /// Byte length of every output report built by WriteCommand and WriteEepromBuffer; byte 1
    /// always holds the command id.
    /// </summary>
    private static int hidOutputReportSize;

    /// <summary>
    /// Length of the buffer DoInputThread hands to each ReadFile; byte 1 of a received report is
    /// its select code and decoded values start at byte 2.
    /// </summary>
    private static int hidInputReportSize;

    /// <summary>
    /// Size of the text buffer that collects one information string from its two 16-byte pieces.
    /// </summary>
    private static int hidMaxInfoSize;

    /// <summary>
    /// Sizes profileBuffer, allocated once per instance in the constructor.
    /// </summary>
    private static int hidMaxProfileSize;

    private static int hidCameraOptionsSize;

    /// <summary>
    /// Interface version codes compared with GetInterfaceVersion; features are gated by numeric
    /// comparison, so any value at or above HID_IFVER_1 counts as version 1 or later.
    /// </summary>
    private static ushort HID_IFVER_0;

    private static ushort HID_IFVER_1;

    private static ushort HID_IFVER_2;

    /// <summary>
    /// Command id whose argument chooses which status report the camera sends from then on; used by
    /// SetStatusMessageSelect.
    /// </summary>
    private static byte HID_SET_STATUS_INFO_SEL_CMD_ID;

    /// <summary>
    /// Command id that chooses which information string, selects 64 to 71, the camera sends; used
    /// by SetCameraInformationSelect.
    /// </summary>
    private static byte HID_SET_CAMERA_INFO_SEL_CMD_ID;

    /// <summary>
    /// The select 0 report carries the interface version together with button state, sensor state
    /// and the current frame size and rate, all decoded under ifverLock.
    /// </summary>
    private static byte HID_INFO_HID_IF_VER_SEL;

    /// <summary>
    /// Select 1 is the ROI report on interface version 0; select 5 is decoded with the same byte
    /// layout.
    /// </summary>
    private static byte HID_INFO_ROI_VER0_SEL;

    private static byte HID_INFO_VIDEO_FRAME_SEL;

    private static byte HID_INFO_ROI_PTZ_SEL;

    private static byte HID_INFO_VIDEO_CONTROL_SEL;

    private static byte HID_INFO_MJPEG_YUV_MODE_SEL;

    private static byte HID_INFO_CAMERA_OPTIONS_SEL;

    private static byte HID_INFO_AF_STATUS_SEL;

    private static byte HID_INFO_AE_STATUS_SEL;

    private static byte HID_INFO_AWB_STATUS_SEL;

    private static byte HID_INFO_CAMERA_PROFILE_SEL;

    /// <summary>
    /// Selects 64 to 71 must stay consecutive with the auth serial number last, because
    /// DoInputThread tests the range from product name to auth serial number and its switch sends
    /// every value it does not list to the auth serial field.
    /// </summary>
    private static byte HID_INFO_PRODUCT_NAME_SEL;

    private static byte HID_INFO_SERIAL_NUMBER_SEL;

    private static byte HID_INFO_HARDWARE_REVISION_SEL;

    private static byte HID_INFO_FACTORY_REVISION_SEL;

    private static byte HID_INFO_IMAGE_SENSOR_SEL;

    private static byte HID_INFO_FIRMWARE_VERSION_SEL;

    private static byte HID_INFO_CONFIG_VERSION_SEL;

    private static byte HID_INFO_AUTH_SERIAL_NUMBER_SEL;

    /// <summary>
    /// Select 240 reports the EEPROM function code, page, done flag, result, buffer-ready flag and
    /// buffer checksum.
    /// </summary>
    private static byte HID_INFO_EEPROM_STATUS_SEL;

    private static byte HID_INFO_EEPROM_READ_SEL;

    private static byte HID_GET_MJPEG_YUV_MODE_CMD_ID;

    private static byte HID_SET_MJPEG_YUV_MODE_CMD_ID;

    private static byte HID_MJPEG_ONLY_MODE;

    private static byte HID_YUV_ONLY_MODE;

    private static byte HID_MJPEG_YUV_MODE;

    private static byte HID_DEFAULT_PROFILE_CMD_ID;

    private static byte HID_GET_PROFILE_CMD_ID;

    private static byte HID_SET_PROFILE_CMD_ID;

    private static byte HID_WRITE_PROFILE_BUFF_CMD_ID;

    private static byte HID_STILL_IMAGE_PROFILE_CMD_ID;

    private static byte HID_RESTORE_CAMERA_PROFILE_CMD_ID;

    private static byte HID_GET_CAMERA_OPTIONS_CMD_ID;

    private static byte HID_SET_CAMERA_OPTIONS_CMD_ID;

    private static byte HID_SET_ROI_CMD_ID;

    private static byte HID_SET_PTZ_CMD_ID;

    private static byte HID_SET_FPS_CMD_ID;

    private static byte HID_SET_ROTATE_CMD_ID;

    private static byte HID_AF_LOCK_CMD_ID;

    private static byte HID_AF_CONTINUOUS_CMD_ID;

    private static byte HID_AF_SINGLE_CMD_ID;

    private static byte HID_AF_MANUAL_CMD_ID;

    private static byte HID_AF_SET_ROI_CMD_ID;

    private static byte HID_AF_GET_STATUS_CMD_ID;

    private static byte HID_AE_LOCK_CMD_ID;

    private static byte HID_AE_CONTINUOUS_CMD_ID;

    private static byte HID_AE_SINGLE_CMD_ID;

    private static byte HID_AE_MANUAL_CMD_ID;

    private static byte HID_AE_SET_ROI_CMD_ID;

    private static byte HID_AE_GET_STATUS_CMD_ID;

    private static byte HID_AWB_LOCK_CMD_ID;

    private static byte HID_AWB_CONTINUOUS_CMD_ID;

    private static byte HID_AWB_SINGLE_CMD_ID;

    private static byte HID_AWB_MANUAL_CMD_ID;

    private static byte HID_AWB_GET_STATUS_CMD_ID;

    private static byte HID_SET_BRIGHTNESS_CMD_ID;

    private static byte HID_SET_CONTRAST_CMD_ID;

    private static byte HID_SET_SATURATION_CMD_ID;

    private static byte HID_SET_SHARPNESS_CMD_ID;

    private static byte HID_EEPROM_ERASE_64K_CMD_ID;

    private static byte HID_EEPROM_ERASE_4K_CMD_ID;

    private static byte HID_EEPROM_READ_PAGE_CMD_ID;

    private static byte HID_EEPROM_WRITE_BUFFER_CMD_ID;

    private static byte HID_EEPROM_PROGRAM_PAGE_CMD_ID;

    private static byte HID_EEPROM_FUNC_IDLE;

    /// <summary>
    /// Function codes the device reports in eepromFuncCode; DoUpdateThread matches ERASE_64K after
    /// an erase command and PROGRAM after a program command.
    /// </summary>
    private static byte HID_EEPROM_FUNC_ERASE_64K;

    private static byte HID_EEPROM_FUNC_ERASE_4K;

    private static byte HID_EEPROM_FUNC_READ;

    private static byte HID_EEPROM_FUNC_PROGRAM;

    /// <summary>
    /// Bytes per page; WriteEepromBuffer sends one page as 16 reports of 16 bytes, and the page
    /// count of an update is rounded up to this size.
    /// </summary>
    private static int EEPROM_PAGE_SIZE;

    /// <summary>
    /// Pages per erase sector; 256 pages of 256 bytes make the 64K unit that EraseEeprom64kSector
    /// erases.
    /// </summary>
    private static int EEPROM_PAGES_PER_SECTOR;

    /// <summary>
    /// 5 sectors of 256 pages cover pages 0 to 1279, so the firmware area ends just where the
    /// configuration area at page 1280 begins.
    /// </summary>
    private static int EEPROM_FIRMWARE_SECTORS;

    private static int EEPROM_FIRMWARE_START_PAGE;

    /// <summary>
    /// 2 sectors from page 1280 cover pages 1280 to 1791, 128 KiB.
    /// </summary>
    private static int EEPROM_CONFIG_SECTORS;

    private static int EEPROM_CONFIG_START_PAGE;

    /// <summary>
    /// Interface path of the opened device; null while no device is open.
    /// </summary>
    private string hidDevicePath;

    /// <summary>
    /// Win32 error of the last CreateFileW that failed during Connect; neither a later successful
    /// open nor ResetLocalVariables clears it.
    /// </summary>
    private int hidOpenError;

    /// <summary>
    /// Handle from CreateFileW opened with FILE_FLAG_OVERLAPPED; null means no device is open, and
    /// Disconnect uses that to decide what to release.
    /// </summary>
    private unsafe void* hidHandle;

    /// <summary>
    /// Manual-reset events, created non-signaled, placed in the OVERLAPPED blocks so
    /// GetOverlappedResult can wait on them.
    /// </summary>
    private unsafe void* hidReadEvent;

    private unsafe void* hidWriteEvent;

    /// <summary>
    /// Allocated on the native heap with malloc so they keep a fixed address while an overlapped
    /// read or write is pending; reads and writes use separate blocks so the input thread and a
    /// writer can both have I/O in flight.
    /// </summary>
    private unsafe _OVERLAPPED* hidOverlappedRead;

    private unsafe _OVERLAPPED* hidOverlappedWrite;

    /// <summary>
    /// Set by Connect once a device is open and cleared by Disconnect and ResetLocalVariables; the
    /// Get methods test it before and during their retry loops.
    /// </summary>
    private bool hidConnected;

    /// <summary>
    /// VendorID and ProductID passed to the last successful Connect; zero after a reset.
    /// </summary>
    private int hidConnectVid;

    private int hidConnectPid;

    /// <summary>
    /// Guards hidInputSelectCode and hidInputRecordCount, which the input thread updates for every
    /// report.
    /// </summary>
    private readonly object hidInputLock;

    private Thread hidInputThread;

    private AsyncOperation hidInputAsyncOperation;

    /// <summary>
    /// Set by Disconnect before CancelIo; the input thread checks it to tell a requested stop from
    /// a failed read.
    /// </summary>
    private bool hidInputCancelPending;

    /// <summary>
    /// True when a read failed without a requested stop; the input thread has then ended and
    /// nothing more is decoded until the next Connect.
    /// </summary>
    private bool hidInputError;

    /// <summary>
    /// Counts every report received, of any select, since construction; it is not reset on
    /// reconnect.
    /// </summary>
    private int hidInputRecordCount;

    /// <summary>
    /// Select code of the latest report; GetRoiStatus reads it to decide whether select 1 must be
    /// sent again.
    /// </summary>
    private int hidInputSelectCode;

    /// <summary>
    /// Worker for the single async operation; a non-null hidAsyncOperation is the busy marker
    /// tested by every starter and by IsBusy.
    /// </summary>
    private Thread hidAsyncThread;

    private AsyncOperation hidAsyncOperation;

    /// <summary>
    /// Polled by the async workers between steps; set by CancelAsync and reset by each starter.
    /// </summary>
    private bool hidAsyncCancelPending;

    /// <summary>
    /// Values from the latest select 0 report, written by the input thread under ifverLock.
    /// </summary>
    private int camButtonState;

    private int camSensorState;

    private int camFrameWidth;

    private int camFrameHeight;

    private double camFrameRate;

    /// <summary>
    /// Guards the interface version and the cam* values written with it, and is pulsed whenever a
    /// select 0 report arrives.
    /// </summary>
    private readonly object ifverLock;

    private int ifverVid;

    private int ifverPid;

    /// <summary>
    /// Raw version as sent by the device, such as 512 for version 2; it starts at HID_IFVER_0.
    /// </summary>
    private int ifverVersion;

    private int ifverErrorCount;

    /// <summary>
    /// Set by the input thread on each select 0 report and cleared only by ResetLocalVariables, so
    /// once known the version is not asked for again within one connection.
    /// </summary>
    private bool ifverValid;

    /// <summary>
    /// Guards the frame* values from select 4 reports; frameValid stays true once set until
    /// ResetLocalVariables, so GetFrameStatus may return values from an earlier report.
    /// </summary>
    private readonly object frameLock;

    private bool frameActive;

    private HidVideoMode frameMode;

    private int frameWidth;

    private int frameHeight;

    private double frameRate;

    private bool frameValid;

    /// <summary>
    /// Guards the ROI values decoded from select 1 or 5 reports and is pulsed when they arrive.
    /// </summary>
    private readonly object roiLock;

    private int roiX0;

    private int roiY0;

    private int roiX1;

    private int roiY1;

    private int roiMinX0;

    private int roiMinY0;

    private int roiMaxX1;

    private int roiMaxY1;

    private int roiPan;

    private int roiTilt;

    private int roiZoom;

    private bool roiValid;

    /// <summary>
    /// Guards the video control values from select 6 reports and is pulsed when they arrive.
    /// </summary>
    private readonly object vctrlLock;

    private int vctrlBrightness;

    private int vctrlContrast;

    private int vctrlSaturation;

    private int vctrlSharpness;

    private bool vctrlValid;

    /// <summary>
    /// Guards three single bytes from select 7 reports, stored exactly as reported.
    /// </summary>
    private readonly object mjpegYuvModeLock;

    private int mjpegYuvModeCurrent;

    private int mjpegYuvModeSupported;

    private int mjpegYuvModeUsbSpeed;

    private bool mjpegYuvModeValid;

    private readonly object optionsLock;

    private byte[] optionsBuffer;

    private bool optionsValid;

    /// <summary>
    /// Guards the information strings and infoLastSelect and is pulsed whenever a complete string
    /// arrives; a null string means it has not been read since the last reset.
    /// </summary>
    private readonly object infoLock;

    /// <summary>
    /// Select code of the last complete information string; ReadSingleCameraInfo polls it to know
    /// its request was answered, and 0 means none since the last reset.
    /// </summary>
    private int infoLastSelect;

    private string infoProductName;

    private string infoSerialNumber;

    private string infoHardwareRevision;

    private string infoFactoryRevision;

    private string infoImageSensor;

    private string infoFirmwareVersion;

    private string infoCameraConfiguration;

    private string infoAuthSerialNumber;

    private readonly object profileLock;

    private int profileSize;

    private byte[] profileBuffer;

    private bool profileValid;

    /// <summary>
    /// Guards the EEPROM status values decoded from select 240 reports; DoUpdateThread waits on it
    /// in 10 ms steps.
    /// </summary>
    private readonly object eepromLock;

    private int eepromFuncCode;

    private int eepromPage;

    /// <summary>
    /// DoUpdateThread treats 1 in eepromDone or eepromBufReady as finished or ready, and any
    /// nonzero eepromResult as a failure.
    /// </summary>
    private int eepromDone;

    private int eepromResult;

    private int eepromBufReady;

    private int eepromBufChecksum;

    /// <summary>
    /// Low 16 bits of the byte sum of the last page sent by WriteEepromBuffer, compared with the
    /// eepromBufChecksum the device reports.
    /// </summary>
    private int eepromComputedChecksum;

    private readonly object eepromPageLock;

    private bool eepromPageReady;

    private byte[] eepromPageBuffer;

    /// <summary>
    /// Data to write, held by reference; updateBytes sets the page count, and updateSectors with
    /// updateStartPage set the range to erase.
    /// </summary>
    private byte[] updateData;

    private int updateBytes;

    private int updateSectors;

    private int updateStartPage;

    /// <summary>
    /// Backing delegates for the events; add and remove are synchronized on this instance, and each
    /// callback reads the field once before invoking it.
    /// </summary>
    private ButtonChangedEventHandler buttonChangedHandler;

    private ReadCameraInfoAsyncCompletedEventHandler readCameraInfoAsyncCompletedHandler;

    private ProgressChangedEventHandler updateProgressChangedHandler;

    private AsyncCompletedEventHandler updateCompletedHandler;

    /// <summary>
    /// Only creates locks and buffers; nothing touches the device until Connect. The buffer sizes
    /// come from the static constructor, which always runs before the first instance is built.
    /// </summary>
    public unsafe Solo8HidManager()
    {
        this.hidDevicePath = null;
        this.hidHandle = null;
        this.hidReadEvent = null;
        this.hidWriteEvent = null;
        this.hidOverlappedRead = null;
        this.hidOverlappedWrite = null;
        this.hidConnected = false;
        this.hidInputLock = new object();
        this.hidInputThread = null;
        this.hidInputAsyncOperation = null;
        this.hidInputCancelPending = false;
        this.hidInputError = false;
        this.hidInputRecordCount = 0;
        this.hidInputSelectCode = 0;
        this.ifverVid = 0;
        this.ifverPid = 0;
        this.ifverVersion = Solo8HidManager.HID_IFVER_0;
        this.ifverErrorCount = 0;
        this.ifverValid = false;
        this.hidAsyncThread = null;
        this.hidAsyncOperation = null;
        this.hidAsyncCancelPending = false;
        this.ifverLock = new object();
        this.frameLock = new object();
        this.roiLock = new object();
        this.infoLock = new object();
        this.vctrlLock = new object();
        this.mjpegYuvModeLock = new object();
        this.profileLock = new object();
        this.optionsLock = new object();
        this.eepromLock = new object();
        this.eepromPageLock = new object();
        this.optionsBuffer = new byte[Solo8HidManager.hidCameraOptionsSize];
        this.profileBuffer = new byte[Solo8HidManager.hidMaxProfileSize];
        this.eepromPageBuffer = new byte[Solo8HidManager.EEPROM_PAGE_SIZE];
    }

    private void DisconnectOnExit()
    {
        this.Disconnect();
    }

    private void DisconnectOnUnload()
    {
        this.Disconnect();
    }

    /// <summary>
    /// Clears cached connection state and cached status and information, so the next Get call asks
    /// the device again.
    /// </summary>
    public void ResetLocalVariables()
    {
        // Only flags and strings change here; the numeric cached values, the record count and the
        // open error keep their old contents, which are ignored until the matching valid flag is
        // set again.
        this.hidConnected = false;
        this.hidConnectVid = 0;
        this.hidConnectPid = 0;
        this.ifverValid = false;
        this.frameValid = false;
        this.roiValid = false;
        this.vctrlValid = false;
        this.mjpegYuvModeValid = false;
        this.optionsValid = false;
        this.infoLastSelect = 0;
        this.infoProductName = null;
        this.infoSerialNumber = null;
        this.infoHardwareRevision = null;
        this.infoFactoryRevision = null;
        this.infoImageSensor = null;
        this.infoFirmwareVersion = null;
        this.infoCameraConfiguration = null;
        this.infoAuthSerialNumber = null;
    }

    /// <summary>
    /// Drops any old connection and cached values, then opens the first HID device whose VendorID
    /// and ProductID match, starts the input thread and learns the interface version. Returns false
    /// when no such device is present; a failed open keeps its Win32 error in OpenError.
    /// </summary>
    public unsafe bool Connect(int vid, int pid)
    {
        // Disconnecting first means a second Connect neither keeps the earlier handle open nor
        // leaves a second input thread running.
        this.Disconnect();
        this.ResetLocalVariables();
        Guid hidGuid;
        // The HID class interface GUID is used to enumerate every present HID device interface.
        NativeMethods.HidD_GetHidGuid(&hidGuid);
        // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
        void* deviceInfoSet = NativeMethods.SetupDiGetClassDevsW(&hidGuid, null, null, 0x12);
        // cbSize must be set before enumeration, as SetupAPI checks it.
        _SP_DEVICE_INTERFACE_DATA interfaceData;
        interfaceData.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
        uint index = 0;
        // Stops as soon as a device matches, because hidHandle then becomes non-null, or when
        // enumeration returns 0 after the last interface.
        while (this.hidHandle == null && NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, null, &hidGuid, index, &interfaceData) != 0)
        {
            // Advanced before any continue below, so a skipped interface still moves the
            // enumeration forward.
            index++;
            uint requiredSize = 0;
            // Called first with no buffer only to learn the size needed in requiredSize; its
            // failure return is expected and ignored.
            NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, null, 0, &requiredSize, null);
            _SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*)NativeMethods.malloc(requiredSize);
            // cbSize is the fixed size of the structure, not requiredSize, as the detail call
            // expects.
            detail->cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DETAIL_DATA_W);
            string path = null;
            if (NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, detail, requiredSize, null, null) != 0)
            {
                // The path is copied into a managed string up to its terminating null before the
                // native block is freed.
                path = new string(detail->DevicePath);
            }
            NativeMethods.free(detail);
            if (path == null)
            {
                continue;
            }
            // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING,
            // FILE_FLAG_OVERLAPPED
            void* handle = NativeMethods.CreateFileW(path, 0xC0000000, 3, null, 3, 0x40000000, null);
            // INVALID_HANDLE_VALUE; the error is kept and enumeration goes on with the next
            // interface.
            if (handle == (void*)-1)
            {
                this.hidOpenError = (int)NativeMethods.GetLastError();
                continue;
            }
            _HIDD_ATTRIBUTES attributes;
            attributes.Size = (uint)sizeof(_HIDD_ATTRIBUTES);
            // Only a device whose attributes can be read and whose both IDs match is kept open;
            // any other handle is closed at once.
            if (NativeMethods.HidD_GetAttributes(handle, &attributes) != 0 && attributes.VendorID == vid && attributes.ProductID == pid)
            {
                this.hidHandle = handle;
                this.hidDevicePath = path;
            }
            else
            {
                NativeMethods.CloseHandle(handle);
            }
        }
        // The enumeration list is freed whether or not a device matched.
        NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
        if (this.hidHandle == null)
        {
            return false;
        }
        this.hidReadEvent = NativeMethods.CreateEventW(null, 1, 0, null);
        this.hidWriteEvent = NativeMethods.CreateEventW(null, 1, 0, null);
        // Each block is zeroed apart from its event handle.
        this.hidOverlappedRead = (_OVERLAPPED*)NativeMethods.malloc((ulong)sizeof(_OVERLAPPED));
        this.hidOverlappedWrite = (_OVERLAPPED*)NativeMethods.malloc((ulong)sizeof(_OVERLAPPED));
        *this.hidOverlappedRead = new _OVERLAPPED { hEvent = this.hidReadEvent };
        *this.hidOverlappedWrite = new _OVERLAPPED { hEvent = this.hidWriteEvent };
        this.hidConnectVid = vid;
        this.hidConnectPid = pid;
        this.hidConnected = true;
        // The input thread must run before the version request, because only it decodes the reply
        // that DetermineHidInterfaceVersion waits for.
        this.SetupInputThread();
        this.DetermineHidInterfaceVersion();
        return true;
    }

    /// <summary>
    /// Order matters: the input thread is told to stop and its pending read is cancelled before
    /// Join, otherwise Join could block on an overlapped read that never completes; handles and
    /// OVERLAPPED blocks are freed only after the thread that uses them has exited.
    /// </summary>
    public unsafe void Disconnect()
    {
        if (this.hidInputThread != null)
        {
            this.hidInputCancelPending = true;
            NativeMethods.CancelIo(this.hidHandle);
            this.hidInputThread.Join();
            this.hidInputThread = null;
        }
        // Events and overlapped blocks are only released when the device handle is open.
        if (this.hidHandle != null)
        {
            NativeMethods.CloseHandle(this.hidReadEvent);
            NativeMethods.CloseHandle(this.hidWriteEvent);
            NativeMethods.free(this.hidOverlappedRead);
            NativeMethods.free(this.hidOverlappedWrite);
            NativeMethods.CloseHandle(this.hidHandle);
            this.hidHandle = null;
        }
        this.hidDevicePath = null;
        this.hidConnected = false;
    }

    /// <summary>
    /// Tracks Connect and Disconnect only; a failed read in the input thread sets InputError but
    /// leaves this true.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            return this.hidConnected;
        }
    }

    /// <summary>
    /// Null while no device is open.
    /// </summary>
    public string DevicePath
    {
        get
        {
            return this.hidDevicePath;
        }
    }

    public int OpenError
    {
        get
        {
            return this.hidOpenError;
        }
    }

    /// <summary>
    /// Resets the cancel and error flags before starting a new input thread; the AsyncOperation is
    /// created once and then reused across reconnects so input events go to the context of the
    /// first caller.
    /// </summary>
    private void SetupInputThread()
    {
        this.hidInputCancelPending = false;
        this.hidInputError = false;
        // Cleared so a value left from an earlier connection cannot satisfy the first poll of
        // ReadSingleCameraInfo.
        this.infoLastSelect = 0;
        if (this.hidInputAsyncOperation == null)
        {
            this.hidInputAsyncOperation = AsyncOperationManager.CreateOperation(null);
        }
        // A background thread, so it does not keep the process alive if Disconnect is never
        // called.
        this.hidInputThread = new Thread(new ThreadStart(this.DoInputThread))
        {
            IsBackground = true
        };
        this.hidInputThread.Start();
    }

    /// <summary>
    /// Reads one input report at a time until told to stop and decodes it by its select code (byte
    /// 1) into the cached fields, each under its lock, waking the callers that wait on that lock. A
    /// failed read that was not asked for sets InputError and ends the thread.
    /// </summary>
    private unsafe void DoInputThread()
    {
        // These buffers belong to this thread alone; only the decoded values are shared, each
        // group under its own lock.
        byte[] report = new byte[Solo8HidManager.hidInputReportSize];
        // An information string comes in two pieces, offset 0 then offset 16.
        byte[] infoText = new byte[Solo8HidManager.hidMaxInfoSize];
        // Select whose first half is waiting in infoText, or -1 when none is; a second half for a
        // different select is ignored.
        int infoPieceSelect = -1;
        while (!this.hidInputCancelPending)
        {
            uint bytesRead = 0;
            int read;
            fixed (byte* buffer = report)
            {
                // Only this thread reads, so the read OVERLAPPED has at most one read in flight.
                read = NativeMethods.ReadFile(this.hidHandle, buffer, (uint)report.Length, &bytesRead, this.hidOverlappedRead);
                // ERROR_IO_PENDING
                if (read == 0 && NativeMethods.GetLastError() == 997)
                {
                    // Waits until the read completes, or until Disconnect's CancelIo aborts it, in
                    // which case it returns 0 and the loop ends without flagging an error.
                    read = NativeMethods.GetOverlappedResult(this.hidHandle, this.hidOverlappedRead, &bytesRead, 1);
                }
            }
            if (read == 0)
            {
                if (!this.hidInputCancelPending)
                {
                    this.hidInputError = true;
                }
                break;
            }
            // The select code and record count are stored for every report, including selects that
            // no branch below decodes.
            byte select = report[1];
            Monitor.Enter(this.hidInputLock);
            this.hidInputSelectCode = select;
            this.hidInputRecordCount++;
            Monitor.Exit(this.hidInputLock);
            if (select == Solo8HidManager.HID_INFO_HID_IF_VER_SEL)
            {
                Monitor.Enter(this.ifverLock);
                // Bytes 2 and 3 hold the version; on a little-endian machine 0x00, 0x02 decode to
                // 512, version 2.
                this.ifverVersion = BitConverter.ToUInt16(report, 2);
                this.ifverValid = true;
                // Compared before storing so the event fires only on a change; as camButtonState
                // starts at 0, the first report fires it unless its button byte is 0.
                bool buttonChanged = this.camButtonState != report[4];
                this.camButtonState = report[4];
                this.camSensorState = report[5];
                this.camFrameWidth = BitConverter.ToUInt16(report, 6);
                this.camFrameHeight = BitConverter.ToUInt16(report, 8);
                // Sent in hundredths: 2997 gives 29.97.
                this.camFrameRate = BitConverter.ToUInt16(report, 10) / 100.0;
                Monitor.PulseAll(this.ifverLock);
                Monitor.Exit(this.ifverLock);
                if (buttonChanged)
                {
                    // Posted to the context captured by hidInputAsyncOperation after the lock is
                    // released; handlers do not run on this thread.
                    this.hidInputAsyncOperation.Post(this.ButtonChangedCallback, new ButtonChangedEventArgs(report[4]));
                }
            }
            else if (select == Solo8HidManager.HID_INFO_ROI_VER0_SEL || select == Solo8HidManager.HID_INFO_ROI_PTZ_SEL)
            {
                // Selects 1 and 5 share one layout: eight unsigned 16-bit values in bytes 2 to 17.
                Monitor.Enter(this.roiLock);
                this.roiX0 = BitConverter.ToUInt16(report, 2);
                this.roiY0 = BitConverter.ToUInt16(report, 4);
                this.roiX1 = BitConverter.ToUInt16(report, 6);
                this.roiY1 = BitConverter.ToUInt16(report, 8);
                this.roiMinX0 = BitConverter.ToUInt16(report, 10);
                this.roiMinY0 = BitConverter.ToUInt16(report, 12);
                this.roiMaxX1 = BitConverter.ToUInt16(report, 14);
                this.roiMaxY1 = BitConverter.ToUInt16(report, 16);
                this.roiValid = true;
                Monitor.PulseAll(this.roiLock);
                Monitor.Exit(this.roiLock);
            }
            else if (select == Solo8HidManager.HID_INFO_VIDEO_FRAME_SEL)
            {
                Monitor.Enter(this.frameLock);
                // Any nonzero byte counts as active; byte 3 is cast to HidVideoMode without a
                // range check.
                this.frameActive = report[2] != 0;
                this.frameMode = (HidVideoMode)report[3];
                this.frameWidth = BitConverter.ToUInt16(report, 4);
                this.frameHeight = BitConverter.ToUInt16(report, 6);
                this.frameRate = BitConverter.ToUInt16(report, 8) / 100.0;
                this.frameValid = true;
                Monitor.PulseAll(this.frameLock);
                Monitor.Exit(this.frameLock);
            }
            else if (select == Solo8HidManager.HID_INFO_VIDEO_CONTROL_SEL)
            {
                Monitor.Enter(this.vctrlLock);
                // Read as signed, so 0xFFF6 decodes to -10; the other three are unsigned.
                this.vctrlBrightness = BitConverter.ToInt16(report, 2);
                this.vctrlContrast = BitConverter.ToUInt16(report, 4);
                this.vctrlSaturation = BitConverter.ToUInt16(report, 6);
                this.vctrlSharpness = BitConverter.ToUInt16(report, 8);
                this.vctrlValid = true;
                Monitor.PulseAll(this.vctrlLock);
                Monitor.Exit(this.vctrlLock);
            }
            else if (select == Solo8HidManager.HID_INFO_MJPEG_YUV_MODE_SEL)
            {
                Monitor.Enter(this.mjpegYuvModeLock);
                this.mjpegYuvModeCurrent = report[2];
                this.mjpegYuvModeSupported = report[3];
                this.mjpegYuvModeUsbSpeed = report[4];
                this.mjpegYuvModeValid = true;
                Monitor.PulseAll(this.mjpegYuvModeLock);
                Monitor.Exit(this.mjpegYuvModeLock);
            }
            else if (select >= Solo8HidManager.HID_INFO_PRODUCT_NAME_SEL && select <= Solo8HidManager.HID_INFO_AUTH_SERIAL_NUMBER_SEL)
            {
                // Byte 2 is the offset of the piece and bytes 3 to 18 carry 16 text bytes; offset
                // 0 starts a string, and offset 16 completes it only when the first half had the
                // same select.
                if (report[2] == 0)
                {
                    Array.Copy(report, 3, infoText, 0, 16);
                    infoPieceSelect = select;
                }
                else if (report[2] == 16 && infoPieceSelect == select)
                {
                    Array.Copy(report, 3, infoText, 16, 16);
                    infoPieceSelect = -1;
                    // Trailing nulls pad short strings and are trimmed; a full 32-byte string with
                    // no null is kept whole.
                    string text = System.Text.Encoding.ASCII.GetString(infoText).TrimEnd('\0');
                    Monitor.Enter(this.infoLock);
                    // These numbers equal the select constants 64 to 70; 71 falls to the default
                    // branch.
                    switch (select)
                    {
                        case 64: this.infoProductName = text; break;
                        case 65: this.infoSerialNumber = text; break;
                        case 66: this.infoHardwareRevision = text; break;
                        case 67: this.infoFactoryRevision = text; break;
                        case 68: this.infoImageSensor = text; break;
                        case 69: this.infoFirmwareVersion = text; break;
                        case 70: this.infoCameraConfiguration = text; break;
                        default: this.infoAuthSerialNumber = text; break;
                    }
                    // Set after the string field, under the same lock, so a poller that sees this
                    // select also sees its string.
                    this.infoLastSelect = select;
                    Monitor.PulseAll(this.infoLock);
                    Monitor.Exit(this.infoLock);
                }
            }
            else if (select == Solo8HidManager.HID_INFO_EEPROM_STATUS_SEL)
            {
                Monitor.Enter(this.eepromLock);
                // Layout: function code at byte 2, page at bytes 3 and 4, done at 5, result at 6,
                // buffer ready at 7 and buffer checksum at bytes 8 and 9.
                this.eepromFuncCode = report[2];
                this.eepromPage = BitConverter.ToUInt16(report, 3);
                this.eepromDone = report[5];
                this.eepromResult = report[6];
                this.eepromBufReady = report[7];
                this.eepromBufChecksum = BitConverter.ToUInt16(report, 8);
                Monitor.PulseAll(this.eepromLock);
                Monitor.Exit(this.eepromLock);
            }
        }
    }

    /// <summary>
    /// Asks for the interface version (select 0) and waits at most 500 ms for the input thread to
    /// mark it valid; on timeout the version stays at its previous value.
    /// </summary>
    private void DetermineHidInterfaceVersion()
    {
        // Sent before the lock is taken; if the reply arrives first, ifverValid is already true
        // and the wait is skipped.
        this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_HID_IF_VER_SEL);
        Monitor.Enter(this.ifverLock);
        if (!this.ifverValid)
        {
            // The result of Wait is not needed, because GetInterfaceVersion checks ifverValid
            // again.
            Monitor.Wait(this.ifverLock, 500);
        }
        Monitor.Exit(this.ifverLock);
    }

    /// <summary>
    /// Writes one output report (report ID 0, then the command) and waits until it is written.
    /// </summary>
    private unsafe bool WriteOutputReport(byte[] report)
    {
        uint bytesWritten = 0;
        int written;
        fixed (byte* buffer = report)
        {
            // Waits for completion before returning, so the write OVERLAPPED is free again for the
            // next call.
            written = NativeMethods.WriteFile(this.hidHandle, buffer, (uint)report.Length, &bytesWritten, this.hidOverlappedWrite);
            // ERROR_IO_PENDING
            if (written == 0 && NativeMethods.GetLastError() == 997)
            {
                written = NativeMethods.GetOverlappedResult(this.hidHandle, this.hidOverlappedWrite, &bytesWritten, 1);
            }
        }
        // A partial write counts as failure; every report is hidOutputReportSize bytes.
        return written != 0 && bytesWritten == report.Length;
    }

    /// <summary>
    /// Writes a command with a select code or page as its argument, little-endian in bytes 2 and 3.
    /// </summary>
    private bool WriteCommand(byte command, int argument)
    {
        // A fresh zeroed array each time, so byte 0 and every byte after 3 are 0.
        byte[] report = new byte[Solo8HidManager.hidOutputReportSize];
        report[1] = command;
        // Example: page 1536 is 0x0600, giving byte 2 = 0x00 and byte 3 = 0x06.
        report[2] = (byte)argument;
        report[3] = (byte)(argument >> 8);
        return this.WriteOutputReport(report);
    }

    /// <summary>
    /// The camera streams the status report of this select from then on.
    /// </summary>
    private void SetStatusMessageSelect(byte select)
    {
        // The write result is dropped; callers only notice a failure when their wait times out.
        this.WriteCommand(Solo8HidManager.HID_SET_STATUS_INFO_SEL_CMD_ID, select);
    }

    /// <summary>
    /// The camera streams the information string of this select (64 to 71) from then on.
    /// </summary>
    private void SetCameraInformationSelect(byte select)
    {
        this.WriteCommand(Solo8HidManager.HID_SET_CAMERA_INFO_SEL_CMD_ID, select);
    }

    public bool InputError
    {
        get
        {
            return this.hidInputError;
        }
    }

    public int InputRecordCount
    {
        get
        {
            // Read under hidInputLock because the input thread increments it under the same lock.
            Monitor.Enter(this.hidInputLock);
            int recordCount = this.hidInputRecordCount;
            Monitor.Exit(this.hidInputLock);
            return recordCount;
        }
    }

    /// <summary>
    /// Synchronized accessors lock on the instance, so handlers subscribed from several threads at
    /// once are not lost.
    /// </summary>
    public event ButtonChangedEventHandler ButtonChanged
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            this.buttonChangedHandler = (ButtonChangedEventHandler)Delegate.Combine(this.buttonChangedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            this.buttonChangedHandler = (ButtonChangedEventHandler)Delegate.Remove(this.buttonChangedHandler, value);
        }
    }

    /// <summary>
    /// Invokes a local copy of the delegate, so an unsubscribe between the null test and the call
    /// cannot cause a null call.
    /// </summary>
    protected void raise_ButtonChanged(ButtonChangedEventArgs e)
    {
        ButtonChangedEventHandler buttonChangedEventHandler = this.buttonChangedHandler;
        if (buttonChangedEventHandler != null)
        {
            buttonChangedEventHandler(e);
        }
    }

    /// <summary>
    /// SendOrPostCallback target posted by the input thread; it runs on the context captured by
    /// hidInputAsyncOperation, and state is always a ButtonChangedEventArgs.
    /// </summary>
    public void ButtonChangedCallback(object state)
    {
        ButtonChangedEventArgs e = (ButtonChangedEventArgs)state;
        ButtonChangedEventHandler buttonChangedEventHandler = this.buttonChangedHandler;
        if (buttonChangedEventHandler != null)
        {
            buttonChangedEventHandler(e);
        }
    }

    /// <summary>
    /// These five properties return the latest select 0 values without requesting anything; they
    /// change only while the camera sends select 0 reports.
    /// </summary>
    public int ButtonState
    {
        get
        {
            return this.camButtonState;
        }
    }

    public int SensorState
    {
        get
        {
            return this.camSensorState;
        }
    }

    public int FrameWidth
    {
        get
        {
            return this.camFrameWidth;
        }
    }

    public int FrameHeight
    {
        get
        {
            return this.camFrameHeight;
        }
    }

    public double FrameRate
    {
        get
        {
            return this.camFrameRate;
        }
    }

    /// <summary>
    /// Returns the cached interface version when valid. Otherwise, when connected, it requests it
    /// and waits up to 1 second; if still unknown, the old value is returned, HID_IFVER_0 after
    /// construction.
    /// </summary>
    public int GetInterfaceVersion()
    {
        Monitor.Enter(this.ifverLock);
        bool valid = this.ifverValid;
        int version = this.ifverVersion;
        Monitor.Exit(this.ifverLock);
        // Without a connection nothing is sent and the cached or initial value is returned.
        if (!valid && this.hidConnected)
        {
            this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_HID_IF_VER_SEL);
            Monitor.Enter(this.ifverLock);
            // The reply may already have arrived between the send and taking the lock.
            if (this.ifverValid)
            {
                version = this.ifverVersion;
            }
            else if (Monitor.Wait(this.ifverLock, 1000))
            {
                version = this.ifverVersion;
            }
            Monitor.Exit(this.ifverLock);
        }
        return version;
    }

    /// <summary>
    /// Cached lookup: a null field means it has not been read yet, so select 64 is sent and the
    /// call waits up to 2 seconds for the input thread to fill it. The result may still be null
    /// after a timeout.
    /// </summary>
    public string GetProductName()
    {
        Monitor.Enter(this.infoLock);
        string infoProductName = this.infoProductName;
        Monitor.Exit(this.infoLock);
        if (infoProductName == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_PRODUCT_NAME_SEL);
            Monitor.Enter(this.infoLock);
            // Checked again under the lock because the string may have arrived right after the
            // send; Wait also wakes for any other information string, in which case this field can
            // still be null.
            if (this.infoProductName == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoProductName = this.infoProductName;
            Monitor.Exit(this.infoLock);
        }
        return infoProductName;
    }

    /// <summary>
    /// Same cached lookup as GetProductName, using select 65.
    /// </summary>
    public string GetSerialNumber()
    {
        Monitor.Enter(this.infoLock);
        string infoSerialNumber = this.infoSerialNumber;
        Monitor.Exit(this.infoLock);
        if (infoSerialNumber == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_SERIAL_NUMBER_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoSerialNumber == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoSerialNumber = this.infoSerialNumber;
            Monitor.Exit(this.infoLock);
        }
        return infoSerialNumber;
    }

    /// <summary>
    /// Same cached lookup, using select 66.
    /// </summary>
    public string GetHardwareRevision()
    {
        Monitor.Enter(this.infoLock);
        string infoHardwareRevision = this.infoHardwareRevision;
        Monitor.Exit(this.infoLock);
        if (infoHardwareRevision == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_HARDWARE_REVISION_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoHardwareRevision == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoHardwareRevision = this.infoHardwareRevision;
            Monitor.Exit(this.infoLock);
        }
        return infoHardwareRevision;
    }

    /// <summary>
    /// Same cached lookup, using select 67.
    /// </summary>
    public string GetFactoryRevision()
    {
        Monitor.Enter(this.infoLock);
        string infoFactoryRevision = this.infoFactoryRevision;
        Monitor.Exit(this.infoLock);
        if (infoFactoryRevision == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_FACTORY_REVISION_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoFactoryRevision == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoFactoryRevision = this.infoFactoryRevision;
            Monitor.Exit(this.infoLock);
        }
        return infoFactoryRevision;
    }

    /// <summary>
    /// Same cached lookup, using select 68.
    /// </summary>
    public string GetImageSensor()
    {
        Monitor.Enter(this.infoLock);
        string infoImageSensor = this.infoImageSensor;
        Monitor.Exit(this.infoLock);
        if (infoImageSensor == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_IMAGE_SENSOR_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoImageSensor == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoImageSensor = this.infoImageSensor;
            Monitor.Exit(this.infoLock);
        }
        return infoImageSensor;
    }

    /// <summary>
    /// Same cached lookup, using select 69.
    /// </summary>
    public string GetFirmwareVersion()
    {
        Monitor.Enter(this.infoLock);
        string infoFirmwareVersion = this.infoFirmwareVersion;
        Monitor.Exit(this.infoLock);
        if (infoFirmwareVersion == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_FIRMWARE_VERSION_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoFirmwareVersion == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoFirmwareVersion = this.infoFirmwareVersion;
            Monitor.Exit(this.infoLock);
        }
        return infoFirmwareVersion;
    }

    /// <summary>
    /// Same cached lookup, using select 70.
    /// </summary>
    public string GetCameraConfiguration()
    {
        Monitor.Enter(this.infoLock);
        string infoCameraConfiguration = this.infoCameraConfiguration;
        Monitor.Exit(this.infoLock);
        if (infoCameraConfiguration == null)
        {
            this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_CONFIG_VERSION_SEL);
            Monitor.Enter(this.infoLock);
            if (this.infoCameraConfiguration == null)
            {
                Monitor.Wait(this.infoLock, 2000);
            }
            infoCameraConfiguration = this.infoCameraConfiguration;
            Monitor.Exit(this.infoLock);
        }
        return infoCameraConfiguration;
    }

    /// <summary>
    /// Same cached lookup using select 71, with the interface version check below.
    /// </summary>
    public string GetAuthSerialNumber()
    {
        Monitor.Enter(this.infoLock);
        string infoAuthSerialNumber = this.infoAuthSerialNumber;
        Monitor.Exit(this.infoLock);
        if (infoAuthSerialNumber == null)
        {
            // The auth serial number select exists only from interface version 2 on; older
            // interfaces get an empty string cached so later calls do not ask again.
            if (this.GetInterfaceVersion() >= Solo8HidManager.HID_IFVER_2)
            {
                this.SetCameraInformationSelect(Solo8HidManager.HID_INFO_AUTH_SERIAL_NUMBER_SEL);
                Monitor.Enter(this.infoLock);
                if (this.infoAuthSerialNumber == null)
                {
                    Monitor.Wait(this.infoLock, 2000);
                }
                infoAuthSerialNumber = this.infoAuthSerialNumber;
                Monitor.Exit(this.infoLock);
                return infoAuthSerialNumber;
            }
            Monitor.Enter(this.infoLock);
            this.infoAuthSerialNumber = "";
            infoAuthSerialNumber = "";
            Monitor.Exit(this.infoLock);
        }
        return infoAuthSerialNumber;
    }

    /// <summary>
    /// Uses the cached frame status when valid, otherwise requests it (only on interface version 1
    /// or later) and waits up to 1 second per try, for at most 3 tries. Returns null when
    /// disconnected or all tries fail.
    /// </summary>
    public HidFrameStatus GetFrameStatus()
    {
        bool valid;
        HidFrameStatus result = null;
        int retries = 0;
        if (this.hidConnected)
        {
            // Each try can wait up to 1 second for the version and 1 second for the frame report,
            // so a silent device can hold the caller for about 6 seconds over 3 tries.
            while (result == null && retries < 3)
            {
                Monitor.Enter(this.frameLock);
                valid = this.frameValid;
                Monitor.Exit(this.frameLock);
                if (!valid)
                {
                    // On version 0 nothing is sent, and the loop only waits for a select 4 report
                    // the camera may already be sending.
                    if (this.GetInterfaceVersion() >= Solo8HidManager.HID_IFVER_1)
                    {
                        this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_VIDEO_FRAME_SEL);
                    }
                    Monitor.Enter(this.frameLock);
                    if (!this.frameValid)
                    {
                        Monitor.Wait(this.frameLock, 1000);
                    }
                    valid = this.frameValid;
                    Monitor.Exit(this.frameLock);
                }
                if (valid)
                {
                    Monitor.Enter(this.frameLock);
                    bool active = this.frameActive;
                    HidVideoMode mode = this.frameMode;
                    int width = this.frameWidth;
                    int height = this.frameHeight;
                    double rate = this.frameRate;
                    Monitor.Exit(this.frameLock);
                    result = new HidFrameStatus(active, mode, width, height, rate);
                }
                else
                {
                    retries++;
                }
                // A Disconnect from another thread ends the retries early.
                if (!this.hidConnected)
                {
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Always drops the cached ROI first so fresh values are read. Interface version 0 uses select
    /// 1, and re-sends it only if another select is active; later versions use select 5.
    /// </summary>
    public HidRoiStatus GetRoiStatus()
    {
        HidRoiStatus result = null;
        int retries = 0;
        Monitor.Enter(this.roiLock);
        this.roiValid = false;
        Monitor.Exit(this.roiLock);
        bool valid;
        int maxY1 = 0;
        int maxX1 = 0;
        int minY0 = 0;
        int minX0 = 0;
        int y1 = 0;
        int x1 = 0;
        int y0 = 0;
        int x0 = 0;
        if (this.hidConnected)
        {
            while (result == null && retries < 3)
            {
                if (this.GetInterfaceVersion() == Solo8HidManager.HID_IFVER_0)
                {
                    if (this.hidInputSelectCode != Solo8HidManager.HID_INFO_ROI_VER0_SEL)
                    {
                        this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_ROI_VER0_SEL);
                    }
                }
                else
                {
                    this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_ROI_PTZ_SEL);
                }
                // roiValid was cleared above, so only a report that arrives after this call began
                // can satisfy the wait.
                Monitor.Enter(this.roiLock);
                if (!this.roiValid)
                {
                    Monitor.Wait(this.roiLock, 1000);
                }
                valid = this.roiValid;
                if (valid)
                {
                    // Copied under the lock so all eight values come from the same report.
                    x0 = this.roiX0;
                    y0 = this.roiY0;
                    x1 = this.roiX1;
                    y1 = this.roiY1;
                    minX0 = this.roiMinX0;
                    minY0 = this.roiMinY0;
                    maxX1 = this.roiMaxX1;
                    maxY1 = this.roiMaxY1;
                }
                Monitor.Exit(this.roiLock);
                if (valid)
                {
                    result = new HidRoiStatus(x0, y0, x1, y1, minX0, minY0, maxX1, maxY1);
                }
                else
                {
                    retries++;
                }
                if (!this.hidConnected)
                {
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Clears vctrlValid before each request so the result always comes from a new select 6 report;
    /// at most 3 tries of about 1 second each.
    /// </summary>
    public HidVideoControlStatus GetVideoControlStatus()
    {
        HidVideoControlStatus result = null;
        int retries = 0;
        bool valid;
        int sharpness = 0;
        int saturation = 0;
        int contrast = 0;
        int brightness = 0;
        if (this.hidConnected)
        {
            while (result == null && retries < 3)
            {
                // Interface version 0 has no video control report, so fixed values of 0, 128, 128,
                // 128 are returned without asking the device.
                if (this.GetInterfaceVersion() == Solo8HidManager.HID_IFVER_0)
                {
                    result = new HidVideoControlStatus(0, 128, 128, 128);
                }
                else
                {
                    Monitor.Enter(this.vctrlLock);
                    // Cleared outside the wait lock; a report decoded between this point and the
                    // send still counts as fresh.
                    this.vctrlValid = false;
                    Monitor.Exit(this.vctrlLock);
                    this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_VIDEO_CONTROL_SEL);
                    Monitor.Enter(this.vctrlLock);
                    if (!this.vctrlValid)
                    {
                        Monitor.Wait(this.vctrlLock, 1000);
                    }
                    valid = this.vctrlValid;
                    if (valid)
                    {
                        brightness = this.vctrlBrightness;
                        contrast = this.vctrlContrast;
                        saturation = this.vctrlSaturation;
                        sharpness = this.vctrlSharpness;
                    }
                    Monitor.Exit(this.vctrlLock);
                    if (valid)
                    {
                        result = new HidVideoControlStatus(brightness, contrast, saturation, sharpness);
                    }
                    else
                    {
                        retries++;
                    }
                }
                if (!this.hidConnected)
                {
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same fresh-read pattern as GetVideoControlStatus, on select 7, for interface version 2 and
    /// later.
    /// </summary>
    public HidMjpegYuvStatus GetMjpegYuvStatus()
    {
        HidMjpegYuvStatus result = null;
        int retries = 0;
        bool valid;
        int usbSpeed = 0;
        int supported = 0;
        int current = 0;
        if (this.hidConnected)
        {
            while (result == null && retries < 3)
            {
                // Before interface version 2 there is no MJPEG/YUV report; all zeros are returned.
                if (this.GetInterfaceVersion() < Solo8HidManager.HID_IFVER_2)
                {
                    result = new HidMjpegYuvStatus(0, 0, 0);
                }
                else
                {
                    Monitor.Enter(this.mjpegYuvModeLock);
                    this.mjpegYuvModeValid = false;
                    Monitor.Exit(this.mjpegYuvModeLock);
                    this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_MJPEG_YUV_MODE_SEL);
                    Monitor.Enter(this.mjpegYuvModeLock);
                    if (!this.mjpegYuvModeValid)
                    {
                        Monitor.Wait(this.mjpegYuvModeLock, 1000);
                    }
                    valid = this.mjpegYuvModeValid;
                    if (valid)
                    {
                        current = this.mjpegYuvModeCurrent;
                        supported = this.mjpegYuvModeSupported;
                        usbSpeed = this.mjpegYuvModeUsbSpeed;
                    }
                    Monitor.Exit(this.mjpegYuvModeLock);
                    if (valid)
                    {
                        result = new HidMjpegYuvStatus(current, supported, usbSpeed);
                    }
                    else
                    {
                        retries++;
                    }
                }
                if (!this.hidConnected)
                {
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The size of optionsBuffer.
    /// </summary>
    public int CameraOptionsSize
    {
        get
        {
            return Solo8HidManager.hidCameraOptionsSize;
        }
    }

    /// <summary>
    /// Only raises a flag; the worker thread checks it between steps, so cancellation takes effect
    /// at the next wait or loop test.
    /// </summary>
    public void CancelAsync()
    {
        this.hidAsyncCancelPending = true;
    }

    /// <summary>
    /// True from the start of ReadCameraInfoAsync or an update until just before its completion is
    /// posted.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            return this.hidAsyncOperation != null;
        }
    }

    /// <summary>
    /// Only one async operation (info read or update) may run at a time; a second call while
    /// hidAsyncOperation is set throws InvalidOperationException.
    /// </summary>
    public void ReadCameraInfoAsync()
    {
        if (this.hidAsyncOperation != null)
        {
            throw new InvalidOperationException("Solo8HidManager control is currently busy.");
        }
        // Reset before the thread starts so an earlier CancelAsync does not stop this run.
        this.hidAsyncCancelPending = false;
        // Captures the caller's synchronization context; the completion is posted back to it.
        this.hidAsyncOperation = AsyncOperationManager.CreateOperation(null);
        this.hidAsyncThread = new Thread(new ThreadStart(this.DoReadCameraInfoThread))
        {
            IsBackground = true
        };
        this.hidAsyncThread.Start();
    }

    /// <summary>
    /// Asks the device for one information field and polls in 10 ms steps until the input thread
    /// reports that selection (infoLastSelect), with at most 200 polls, about 2 seconds. A cancel
    /// exits quietly without throwing.
    /// </summary>
    private void ReadSingleCameraInfo(byte infoSelect)
    {
        if (!this.hidAsyncCancelPending)
        {
            this.SetCameraInformationSelect(infoSelect);
            int polls = 0;
            do
            {
                if (this.hidAsyncCancelPending)
                {
                    break;
                }
                Monitor.Enter(this.infoLock);
                // A pulse for any information string ends the wait early; a 10 ms timeout counts
                // as one poll.
                Monitor.Wait(this.infoLock, 10);
                int infoLastSelect = this.infoLastSelect;
                Monitor.Exit(this.infoLock);
                // infoLastSelect is not cleared before the request, so if it already equals
                // infoSelect the first poll matches.
                if (infoLastSelect == infoSelect)
                {
                    break;
                }
                polls++;
            }
            while (polls < 200);
            // Only a real timeout throws; breaking out on a match or on cancel leaves polls below
            // 200.
            if (polls >= 200)
            {
                throw new TimeoutException("Timeout while reading camera information");
            }
        }
    }

    /// <summary>
    /// Reads all information fields in sequence on a background thread and posts a single
    /// completion carrying either the collected CameraInformation, the error, or the canceled flag.
    /// </summary>
    private void DoReadCameraInfoThread()
    {
        // The completion runs ReadCameraInfoAsyncCompletedCallback on the captured context.
        SendOrPostCallback callback = this.ReadCameraInfoAsyncCompletedCallback;
        Exception ex = null;
        bool canceled = false;
        CameraInformation cameraInformation = null;
        try
        {
            // The firmware string must be read before the auth serial number decision below, which
            // compares it.
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_PRODUCT_NAME_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_SERIAL_NUMBER_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_HARDWARE_REVISION_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_FACTORY_REVISION_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_IMAGE_SENSOR_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_FIRMWARE_VERSION_SEL);
            this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_CONFIG_VERSION_SEL);
            // Before interface version 2, select 71 is only requested when the firmware string
            // sorts at or above "SL8_V0.20"; string.Compare is culture-sensitive and a null
            // version sorts lowest, so the auth serial is then left as empty text.
            if (this.GetInterfaceVersion() < Solo8HidManager.HID_IFVER_2)
            {
                if (string.Compare(this.infoFirmwareVersion, "SL8_V0.20") >= 0)
                {
                    this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_AUTH_SERIAL_NUMBER_SEL);
                }
                else
                {
                    Monitor.Enter(this.infoLock);
                    this.infoAuthSerialNumber = "";
                    Monitor.Exit(this.infoLock);
                }
                // Switches the status select back to 0 on older interfaces once the information
                // reads are done.
                this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_HID_IF_VER_SEL);
            }
            else
            {
                this.ReadSingleCameraInfo(Solo8HidManager.HID_INFO_AUTH_SERIAL_NUMBER_SEL);
            }
            // Without a cancel, reaching here means each requested select was answered, because a
            // timeout throws.
            if (!this.hidAsyncCancelPending)
            {
                Monitor.Enter(this.infoLock);
                string productName = this.infoProductName;
                string serialNumber = this.infoSerialNumber;
                string hardwareRevision = this.infoHardwareRevision;
                string factoryRevision = this.infoFactoryRevision;
                string imageSensor = this.infoImageSensor;
                string firmwareVersion = this.infoFirmwareVersion;
                string cameraConfiguration = this.infoCameraConfiguration;
                string authSerialNumber = this.infoAuthSerialNumber;
                Monitor.Exit(this.infoLock);
                cameraInformation = new CameraInformation(productName, serialNumber, hardwareRevision, factoryRevision, imageSensor, firmwareVersion, cameraConfiguration, authSerialNumber);
            }
            else
            {
                canceled = true;
            }
        }
        catch (Exception exception)
        {
            // An exception from any read skips the remaining reads; the completion then carries it
            // with canceled false and no information.
            ex = exception;
        }
        // Clears the busy marker before posting, the same as the update thread, so a completion
        // handler may start a new async operation.
        AsyncOperation async = this.hidAsyncOperation;
        this.hidAsyncOperation = null;
        ReadCameraInfoAsyncCompletedEventArgs e = new ReadCameraInfoAsyncCompletedEventArgs(ex, canceled, null, cameraInformation);
        async.PostOperationCompleted(callback, e);
    }

    public event ReadCameraInfoAsyncCompletedEventHandler ReadCameraInfoAsyncCompleted
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            this.readCameraInfoAsyncCompletedHandler = (ReadCameraInfoAsyncCompletedEventHandler)Delegate.Combine(this.readCameraInfoAsyncCompletedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            this.readCameraInfoAsyncCompletedHandler = (ReadCameraInfoAsyncCompletedEventHandler)Delegate.Remove(this.readCameraInfoAsyncCompletedHandler, value);
        }
    }

    /// <summary>
    /// Raises the event with a caller-given sender, using a local copy of the delegate.
    /// </summary>
    protected void raise_ReadCameraInfoAsyncCompleted(object sender, ReadCameraInfoAsyncCompletedEventArgs e)
    {
        ReadCameraInfoAsyncCompletedEventHandler readCameraInfoAsyncCompletedEventHandler = this.readCameraInfoAsyncCompletedHandler;
        if (readCameraInfoAsyncCompletedEventHandler != null)
        {
            readCameraInfoAsyncCompletedEventHandler(sender, e);
        }
    }

    /// <summary>
    /// Runs on the context captured when the read started; sender is always this manager and state
    /// is the event arguments built by the worker.
    /// </summary>
    public void ReadCameraInfoAsyncCompletedCallback(object state)
    {
        ReadCameraInfoAsyncCompletedEventArgs e = (ReadCameraInfoAsyncCompletedEventArgs)state;
        ReadCameraInfoAsyncCompletedEventHandler readCameraInfoAsyncCompletedEventHandler = this.readCameraInfoAsyncCompletedHandler;
        if (readCameraInfoAsyncCompletedEventHandler != null)
        {
            readCameraInfoAsyncCompletedEventHandler(this, e);
        }
    }

    /// <summary>
    /// Starts a firmware update covering 5 sectors from page 0. Throws InvalidOperationException if
    /// another async operation is running; the array is kept by reference, not copied, so it must
    /// not change until UpdateCompleted.
    /// </summary>
    public void UpdateFirmwareAsync(byte[] firmwareData)
    {
        if (this.hidAsyncOperation != null)
        {
            throw new InvalidOperationException("Solo8HidManager control is currently busy.");
        }
        this.updateData = firmwareData;
        // A null array throws NullReferenceException here, before the busy marker is set.
        this.updateBytes = firmwareData.Length;
        this.updateSectors = Solo8HidManager.EEPROM_FIRMWARE_SECTORS;
        this.updateStartPage = Solo8HidManager.EEPROM_FIRMWARE_START_PAGE;
        this.hidAsyncCancelPending = false;
        this.hidAsyncOperation = AsyncOperationManager.CreateOperation(null);
        this.hidAsyncThread = new Thread(new ThreadStart(this.DoUpdateThread))
        {
            IsBackground = true
        };
        this.hidAsyncThread.Start();
    }

    /// <summary>
    /// Reads the whole firmware file into memory before starting. Throws if a single Read returns
    /// fewer bytes than the file length; the file is larger than int can hold only if the cast on
    /// Length overflows.
    /// </summary>
    public void UpdateFirmwareAsync(string firmwareFileName)
    {
        if (this.hidAsyncOperation != null)
        {
            throw new InvalidOperationException("Solo8HidManager control is currently busy.");
        }
        using FileStream fileStream = new FileStream(firmwareFileName, FileMode.Open, FileAccess.Read);
        int length = (int)fileStream.Length;
        this.updateBytes = length;
        byte[] array = new byte[length];
        this.updateData = array;
        this.updateSectors = Solo8HidManager.EEPROM_FIRMWARE_SECTORS;
        this.updateStartPage = Solo8HidManager.EEPROM_FIRMWARE_START_PAGE;
        if (fileStream.Read(array, 0, length) != this.updateBytes)
        {
            throw new Exception("Error reading firmware file");
        }
        // Reset only after the file was read, so a read failure leaves the earlier flag and no
        // operation started.
        this.hidAsyncCancelPending = false;
        this.hidAsyncOperation = AsyncOperationManager.CreateOperation(null);
        this.hidAsyncThread = new Thread(new ThreadStart(this.DoUpdateThread))
        {
            IsBackground = true
        };
        this.hidAsyncThread.Start();
    }

    /// <summary>
    /// Starts a configuration update covering 2 sectors from page 1280.
    /// </summary>
    public void UpdateCameraConfigurationAsync(byte[] configurationData)
    {
        if (this.hidAsyncOperation != null)
        {
            throw new InvalidOperationException("Solo8HidManager control is currently busy.");
        }
        this.updateData = configurationData;
        this.updateBytes = configurationData.Length;
        // 2 sectors of 256 pages from page 1280 give erase pages 1280 and 1536.
        this.updateSectors = Solo8HidManager.EEPROM_CONFIG_SECTORS;
        this.updateStartPage = Solo8HidManager.EEPROM_CONFIG_START_PAGE;
        this.hidAsyncCancelPending = false;
        this.hidAsyncOperation = AsyncOperationManager.CreateOperation(null);
        this.hidAsyncThread = new Thread(new ThreadStart(this.DoUpdateThread))
        {
            IsBackground = true
        };
        this.hidAsyncThread.Start();
    }

    /// <summary>
    /// File variant with the same reading and busy rules as the firmware file variant, aimed at the
    /// configuration area.
    /// </summary>
    public void UpdateCameraConfigurationAsync(string configurationFileName)
    {
        if (this.hidAsyncOperation != null)
        {
            throw new InvalidOperationException("Solo8HidManager control is currently busy.");
        }
        using FileStream fileStream = new FileStream(configurationFileName, FileMode.Open, FileAccess.Read);
        int length = (int)fileStream.Length;
        this.updateBytes = length;
        byte[] array = new byte[length];
        this.updateData = array;
        this.updateSectors = Solo8HidManager.EEPROM_CONFIG_SECTORS;
        this.updateStartPage = Solo8HidManager.EEPROM_CONFIG_START_PAGE;
        if (fileStream.Read(array, 0, length) != this.updateBytes)
        {
            throw new Exception("Error reading camera configuration file");
        }
        this.hidAsyncCancelPending = false;
        this.hidAsyncOperation = AsyncOperationManager.CreateOperation(null);
        this.hidAsyncThread = new Thread(new ThreadStart(this.DoUpdateThread))
        {
            IsBackground = true
        };
        this.hidAsyncThread.Start();
    }

    /// <summary>
    /// Asks the camera to erase the 64K sector that starts at this page.
    /// </summary>
    private bool EraseEeprom64kSector(int page)
    {
        // The page goes little-endian in bytes 2 and 3; completion is known only from later select
        // 240 reports.
        return this.WriteCommand(Solo8HidManager.HID_EEPROM_ERASE_64K_CMD_ID, page);
    }

    /// <summary>
    /// Sends the 256 bytes of data from offset to the camera's page buffer, 16 bytes a report;
    /// bytes past the end of data go as 0xFF, as erased flash. The sum of what was sent, kept in
    /// eepromComputedChecksum, is checked against the buffer checksum the camera reports.
    /// </summary>
    private bool WriteEepromBuffer(byte[] data, int offset)
    {
        int checksum = 0;
        bool written = true;
        // 16 reports of 16 bytes cover one 256-byte page; the loop stops at the first failed
        // write.
        for (int chunk = 0; chunk < Solo8HidManager.EEPROM_PAGE_SIZE && written; chunk += 16)
        {
            byte[] report = new byte[Solo8HidManager.hidOutputReportSize];
            report[1] = Solo8HidManager.HID_EEPROM_WRITE_BUFFER_CMD_ID;
            // Byte 2 is the offset of this chunk in the page buffer, 0, 16, up to 240, which fits
            // a byte.
            report[2] = (byte)chunk;
            for (int i = 0; i < 16; i++)
            {
                int index = offset + chunk + i;
                // Example: with 1000 bytes of data, page 3 starts at 768, so offsets 1000 to 1023
                // are padded, 24 bytes of 0xFF.
                report[3 + i] = index < data.Length ? data[index] : (byte)0xFF;
                checksum += report[3 + i];
            }
            written = this.WriteOutputReport(report);
        }
        // A full page sums to at most 256 × 255 = 65280, which fits 16 bits, so the mask leaves a
        // complete sum unchanged.
        this.eepromComputedChecksum = checksum & 0xFFFF;
        return written;
    }

    /// <summary>
    /// Asks the camera to program its page buffer into this page.
    /// </summary>
    private bool ProgramEepromPage(int page)
    {
        return this.WriteCommand(Solo8HidManager.HID_EEPROM_PROGRAM_PAGE_CMD_ID, page);
    }

    /// <summary>
    /// Background worker for firmware and configuration updates: erases every 64K sector in the
    /// target range, then writes the data one page at a time as write-buffer, checksum check, then
    /// program-page, and always posts exactly one completion through the AsyncOperation it was
    /// started with.
    /// </summary>
    private void DoUpdateThread()
    {
        // Both callbacks run on the caller's context through the AsyncOperation.
        SendOrPostCallback progressCallback = this.UpdateProgressChangedCallback;
        SendOrPostCallback completedCallback = this.UpdateCompletedCallback;

        Exception ex = null;
        bool canceled = false;
        try
        {
            // Holds the last reported progress value: the sector index during the erase phase,
            // then a page percentage.
            int lastProgress = 0;
            // Selects the EEPROM status report (select code 240) before any erase, so the input
            // thread starts filling eepromFuncCode, eepromPage, eepromDone and eepromResult that
            // the wait loops below poll.
            this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_EEPROM_STATUS_SEL);
            int sector = 0;
            while (sector < this.updateSectors && !this.hidAsyncCancelPending)
            {
                lastProgress = sector;
                // During erase the reported value is the sector index, 0 to 4 for firmware, posted
                // before each erase.
                ProgressChangedEventArgs sectorProgress = new ProgressChangedEventArgs(sector, null);
                this.hidAsyncOperation.Post(progressCallback, sectorProgress);
                // Each sector spans 256 pages, so for configuration (start page 1280) sector 1
                // begins at page 1536; for firmware (start page 0) sector 4 begins at page 1024.
                int sectorPage = sector * Solo8HidManager.EEPROM_PAGES_PER_SECTOR + this.updateStartPage;
                if (!this.EraseEeprom64kSector(sectorPage))
                {
                    throw new Exception("Erase EEPROM Error");
                }
                bool erased = false;
                int eraseWaits = 0;
                // Waits in 10 ms steps for the device to report a finished 64K erase of this exact
                // page; at most 1000 waits, about 10 seconds per sector, before timing out.
                while (!erased && !this.hidAsyncCancelPending)
                {
                    Monitor.Enter(this.eepromLock);
                    // Wait returns early on any select 240 report, so status is checked as soon as
                    // the input thread stores it.
                    Monitor.Wait(this.eepromLock, 10);
                    int funcCode = this.eepromFuncCode;
                    int page = this.eepromPage;
                    int done = this.eepromDone;
                    int result = this.eepromResult;
                    Monitor.Exit(this.eepromLock);
                    // All three fields must match, so a stale status left over from an earlier
                    // page or function is not taken as completion.
                    if (funcCode == Solo8HidManager.HID_EEPROM_FUNC_ERASE_64K && page == sectorPage && done == 1)
                    {
                        if (result != 0)
                        {
                            throw new Exception("Sector Erase Error");
                        }
                        erased = true;
                    }
                    else
                    {
                        eraseWaits++;
                        if (eraseWaits >= 1000)
                        {
                            throw new TimeoutException("Timeout while waiting for sector erase");
                        }
                    }
                }
                sector++;
            }
            // Rounds up to whole 256-byte pages: 1000 bytes give 4 pages, 1024 give 4, 1025 give
            // 5. An empty file gives 0 pages and only the erase runs.
            int pageCount = (this.updateBytes + Solo8HidManager.EEPROM_PAGE_SIZE - 1) / Solo8HidManager.EEPROM_PAGE_SIZE;
            int pageIndex = 0;
            while (pageIndex < pageCount && !this.hidAsyncCancelPending)
            {
                // Pages go to consecutive addresses from the start page: page index 5 of a
                // configuration update goes to page 1285.
                int targetPage = this.updateStartPage + pageIndex;
                int offset = pageIndex * Solo8HidManager.EEPROM_PAGE_SIZE;
                bool completed = false;
                // A single wait counter is shared by the checksum wait and the program wait for
                // the same page, so the two waits together get at most 100 tries of about 10 ms
                // each.
                int waits = 0;
                // Every page is sent to the same page buffer, so each must be confirmed and
                // programmed before the next one is sent.
                if (!this.WriteEepromBuffer(this.updateData, offset))
                {
                    throw new Exception("Write EEPROM Buffer Error");
                }
                completed = false;
                while (!completed && !this.hidAsyncCancelPending)
                {
                    Monitor.Enter(this.eepromLock);
                    Monitor.Wait(this.eepromLock, 10);
                    // This wait checks only the ready flag and the checksum; unlike the erase and
                    // program waits it does not compare function code or page.
                    int bufReady = this.eepromBufReady;
                    int bufChecksum = this.eepromBufChecksum;
                    Monitor.Exit(this.eepromLock);
                    // The page is programmed only after the device reports a buffer checksum equal
                    // to the one computed on this side when the buffer was sent; a mismatch aborts
                    // the whole update.
                    if (bufReady == 1)
                    {
                        if (bufChecksum != this.eepromComputedChecksum)
                        {
                            throw new Exception("EEPROM buffer checksum error");
                        }
                        completed = true;
                    }
                    else
                    {
                        waits++;
                        if (waits >= 100)
                        {
                            throw new TimeoutException("Timeout while waiting for EEPROM buffer checksum");
                        }
                    }
                }
                // On cancel, stops before programming a page whose buffer was sent but not yet
                // confirmed.
                if (this.hidAsyncCancelPending)
                {
                    break;
                }
                if (!this.ProgramEepromPage(targetPage))
                {
                    throw new Exception("Program EEPROM Page Error");
                }
                completed = false;
                while (!completed && !this.hidAsyncCancelPending)
                {
                    Monitor.Enter(this.eepromLock);
                    Monitor.Wait(this.eepromLock, 10);
                    int funcCode = this.eepromFuncCode;
                    int page = this.eepromPage;
                    int done = this.eepromDone;
                    int result = this.eepromResult;
                    Monitor.Exit(this.eepromLock);
                    // Matches function, target page and done, as the erase wait does.
                    if (funcCode == Solo8HidManager.HID_EEPROM_FUNC_PROGRAM && page == targetPage && done == 1)
                    {
                        if (result != 0)
                        {
                            throw new Exception("EEPROM Program Page Error");
                        }
                        completed = true;
                    }
                    else
                    {
                        waits++;
                        if (waits >= 100)
                        {
                            throw new TimeoutException("Timeout while waiting for EEPROM page program");
                        }
                    }
                }
                // Rounded percentage of pages already done, taken before this page is counted:
                // with 8 pages, index 3 gives (300+4)/8 = 38. The last page reports less than 100.
                int percent = (pageIndex * 100 + pageCount / 2) / pageCount;
                // Progress is only reported when it goes up; lastProgress still holds the last
                // sector index from the erase phase, so small page percentages at or below it are
                // skipped.
                if (percent > lastProgress && percent <= 100)
                {
                    lastProgress = percent;
                    ProgressChangedEventArgs pageProgress = new ProgressChangedEventArgs(percent, null);
                    this.hidAsyncOperation.Post(progressCallback, pageProgress);
                }
                pageIndex++;
            }
            // A cancel noticed at any loop test ends up here with no exception and is reported as
            // canceled.
            canceled = canceled || this.hidAsyncCancelPending;
        }
        catch (Exception exception)
        {
            // Any exception, including the timeouts above, ends the update; the completion carries
            // it and canceled stays false.
            ex = exception;
        }
        finally
        {
            // Always switches the status select back to 0 so the input thread stops tracking
            // EEPROM status, even after an error.
            this.SetStatusMessageSelect(Solo8HidManager.HID_INFO_HID_IF_VER_SEL);
        }
        // hidAsyncOperation is cleared before the completion is posted, so IsBusy is already false
        // when the completion handler runs and it may start the next operation.
        AsyncOperation async = this.hidAsyncOperation;
        this.hidAsyncOperation = null;
        // The arguments carry the error or the cancel flag; the user state is null.
        AsyncCompletedEventArgs e = new AsyncCompletedEventArgs(ex, canceled, null);
        async.PostOperationCompleted(completedCallback, e);
    }

    public event ProgressChangedEventHandler UpdateProgressChanged
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            this.updateProgressChangedHandler = (ProgressChangedEventHandler)Delegate.Combine(this.updateProgressChangedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            this.updateProgressChangedHandler = (ProgressChangedEventHandler)Delegate.Remove(this.updateProgressChangedHandler, value);
        }
    }

    /// <summary>
    /// Raises the event with a caller-given sender, using a local copy of the delegate.
    /// </summary>
    protected void raise_UpdateProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        ProgressChangedEventHandler updateProgressChangedEventHandler = this.updateProgressChangedHandler;
        if (updateProgressChangedEventHandler != null)
        {
            updateProgressChangedEventHandler(sender, e);
        }
    }

    /// <summary>
    /// ProgressPercentage holds the sector index during erase and a page percentage afterward;
    /// sender is always this manager.
    /// </summary>
    public void UpdateProgressChangedCallback(object state)
    {
        ProgressChangedEventArgs e = (ProgressChangedEventArgs)state;
        ProgressChangedEventHandler updateProgressChangedEventHandler = this.updateProgressChangedHandler;
        if (updateProgressChangedEventHandler != null)
        {
            updateProgressChangedEventHandler(this, e);
        }
    }

    public event AsyncCompletedEventHandler UpdateCompleted
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            this.updateCompletedHandler = (AsyncCompletedEventHandler)Delegate.Combine(this.updateCompletedHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            this.updateCompletedHandler = (AsyncCompletedEventHandler)Delegate.Remove(this.updateCompletedHandler, value);
        }
    }

    /// <summary>
    /// Raises the event with a caller-given sender, using a local copy of the delegate.
    /// </summary>
    protected void raise_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
    {
        AsyncCompletedEventHandler asyncCompletedEventHandler = this.updateCompletedHandler;
        if (asyncCompletedEventHandler != null)
        {
            asyncCompletedEventHandler(sender, e);
        }
    }

    /// <summary>
    /// Runs once per update on the captured context; e.Error and e.Cancelled give the outcome.
    /// </summary>
    public void UpdateCompletedCallback(object state)
    {
        AsyncCompletedEventArgs e = (AsyncCompletedEventArgs)state;
        AsyncCompletedEventHandler asyncCompletedEventHandler = this.updateCompletedHandler;
        if (asyncCompletedEventHandler != null)
        {
            asyncCompletedEventHandler(this, e);
        }
    }

    /// <summary>
    /// Disposing only disconnects; calling it more than once is harmless because Disconnect checks
    /// for an open thread and handle.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        this.Disconnect();
    }

    public void Dispose()
    {
        // Standard dispose pattern, so a derived class can extend cleanup by overriding
        // Dispose(bool).
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Report sizes, command ids and select codes used for the HID protocol with the camera; the
    /// EEPROM layout is 256-byte pages, 256 pages per 64K sector, with firmware in 5 sectors from
    /// page 0 and configuration in 2 sectors from page 1280.
    /// </summary>
    static Solo8HidManager()
    {
        Solo8HidManager.EEPROM_CONFIG_START_PAGE = 1280;
        Solo8HidManager.EEPROM_CONFIG_SECTORS = 2;
        Solo8HidManager.EEPROM_FIRMWARE_START_PAGE = 0;
        Solo8HidManager.EEPROM_FIRMWARE_SECTORS = 5;
        // 256 pages × 256 bytes = 65536 bytes per sector, the unit the 64K erase command clears.
        Solo8HidManager.EEPROM_PAGES_PER_SECTOR = 256;
        Solo8HidManager.EEPROM_PAGE_SIZE = 256;
        Solo8HidManager.HID_EEPROM_FUNC_PROGRAM = 4;
        Solo8HidManager.HID_EEPROM_FUNC_READ = 3;
        Solo8HidManager.HID_EEPROM_FUNC_ERASE_4K = 2;
        Solo8HidManager.HID_EEPROM_FUNC_ERASE_64K = 1;
        Solo8HidManager.HID_EEPROM_FUNC_IDLE = 0;
        Solo8HidManager.HID_EEPROM_PROGRAM_PAGE_CMD_ID = 244;
        Solo8HidManager.HID_EEPROM_WRITE_BUFFER_CMD_ID = 243;
        Solo8HidManager.HID_EEPROM_READ_PAGE_CMD_ID = 242;
        Solo8HidManager.HID_EEPROM_ERASE_4K_CMD_ID = 241;
        Solo8HidManager.HID_EEPROM_ERASE_64K_CMD_ID = 240;
        Solo8HidManager.HID_SET_SHARPNESS_CMD_ID = 99;
        Solo8HidManager.HID_SET_SATURATION_CMD_ID = 98;
        Solo8HidManager.HID_SET_CONTRAST_CMD_ID = 97;
        Solo8HidManager.HID_SET_BRIGHTNESS_CMD_ID = 96;
        Solo8HidManager.HID_AWB_GET_STATUS_CMD_ID = 84;
        Solo8HidManager.HID_AWB_MANUAL_CMD_ID = 83;
        Solo8HidManager.HID_AWB_SINGLE_CMD_ID = 82;
        Solo8HidManager.HID_AWB_CONTINUOUS_CMD_ID = 81;
        Solo8HidManager.HID_AWB_LOCK_CMD_ID = 80;
        Solo8HidManager.HID_AE_GET_STATUS_CMD_ID = 69;
        Solo8HidManager.HID_AE_SET_ROI_CMD_ID = 68;
        Solo8HidManager.HID_AE_MANUAL_CMD_ID = 67;
        Solo8HidManager.HID_AE_SINGLE_CMD_ID = 66;
        Solo8HidManager.HID_AE_CONTINUOUS_CMD_ID = 65;
        Solo8HidManager.HID_AE_LOCK_CMD_ID = 64;
        Solo8HidManager.HID_AF_GET_STATUS_CMD_ID = 53;
        Solo8HidManager.HID_AF_SET_ROI_CMD_ID = 52;
        Solo8HidManager.HID_AF_MANUAL_CMD_ID = 51;
        Solo8HidManager.HID_AF_SINGLE_CMD_ID = 50;
        Solo8HidManager.HID_AF_CONTINUOUS_CMD_ID = 49;
        Solo8HidManager.HID_AF_LOCK_CMD_ID = 48;
        Solo8HidManager.HID_SET_ROTATE_CMD_ID = 35;
        Solo8HidManager.HID_SET_FPS_CMD_ID = 34;
        Solo8HidManager.HID_SET_PTZ_CMD_ID = 33;
        Solo8HidManager.HID_SET_ROI_CMD_ID = 32;
        Solo8HidManager.HID_SET_CAMERA_OPTIONS_CMD_ID = 27;
        Solo8HidManager.HID_GET_CAMERA_OPTIONS_CMD_ID = 26;
        Solo8HidManager.HID_RESTORE_CAMERA_PROFILE_CMD_ID = 24;
        Solo8HidManager.HID_STILL_IMAGE_PROFILE_CMD_ID = 23;
        Solo8HidManager.HID_WRITE_PROFILE_BUFF_CMD_ID = 22;
        Solo8HidManager.HID_SET_PROFILE_CMD_ID = 21;
        Solo8HidManager.HID_GET_PROFILE_CMD_ID = 20;
        Solo8HidManager.HID_DEFAULT_PROFILE_CMD_ID = 19;
        Solo8HidManager.HID_MJPEG_YUV_MODE = 3;
        Solo8HidManager.HID_YUV_ONLY_MODE = 2;
        Solo8HidManager.HID_MJPEG_ONLY_MODE = 1;
        Solo8HidManager.HID_SET_MJPEG_YUV_MODE_CMD_ID = 17;
        Solo8HidManager.HID_GET_MJPEG_YUV_MODE_CMD_ID = 16;
        Solo8HidManager.HID_INFO_EEPROM_READ_SEL = 241;
        Solo8HidManager.HID_INFO_EEPROM_STATUS_SEL = 240;
        Solo8HidManager.HID_INFO_AUTH_SERIAL_NUMBER_SEL = 71;
        Solo8HidManager.HID_INFO_CONFIG_VERSION_SEL = 70;
        Solo8HidManager.HID_INFO_FIRMWARE_VERSION_SEL = 69;
        Solo8HidManager.HID_INFO_IMAGE_SENSOR_SEL = 68;
        Solo8HidManager.HID_INFO_FACTORY_REVISION_SEL = 67;
        Solo8HidManager.HID_INFO_HARDWARE_REVISION_SEL = 66;
        Solo8HidManager.HID_INFO_SERIAL_NUMBER_SEL = 65;
        Solo8HidManager.HID_INFO_PRODUCT_NAME_SEL = 64;
        Solo8HidManager.HID_INFO_CAMERA_PROFILE_SEL = 32;
        Solo8HidManager.HID_INFO_AWB_STATUS_SEL = 18;
        Solo8HidManager.HID_INFO_AE_STATUS_SEL = 17;
        Solo8HidManager.HID_INFO_AF_STATUS_SEL = 16;
        Solo8HidManager.HID_INFO_CAMERA_OPTIONS_SEL = 8;
        Solo8HidManager.HID_INFO_MJPEG_YUV_MODE_SEL = 7;
        Solo8HidManager.HID_INFO_VIDEO_CONTROL_SEL = 6;
        Solo8HidManager.HID_INFO_ROI_PTZ_SEL = 5;
        Solo8HidManager.HID_INFO_VIDEO_FRAME_SEL = 4;
        Solo8HidManager.HID_INFO_ROI_VER0_SEL = 1;
        Solo8HidManager.HID_INFO_HID_IF_VER_SEL = 0;
        Solo8HidManager.HID_SET_CAMERA_INFO_SEL_CMD_ID = 2;
        Solo8HidManager.HID_SET_STATUS_INFO_SEL_CMD_ID = 1;
        // Both report sizes are 25 bytes: a report ID byte, a command or select byte and 23 data
        // bytes.
        Solo8HidManager.hidCameraOptionsSize = 16;
        Solo8HidManager.hidMaxProfileSize = 256;
        // 32 bytes hold the two 16-byte pieces of one information string.
        Solo8HidManager.hidMaxInfoSize = 32;
        Solo8HidManager.hidInputReportSize = 25;
        Solo8HidManager.hidOutputReportSize = 25;
        // Interface versions carry the major number in the high byte: 256 is version 1, 512 is
        // version 2.
        Solo8HidManager.HID_IFVER_0 = 0;
        Solo8HidManager.HID_IFVER_1 = 256;
        Solo8HidManager.HID_IFVER_2 = 512;
    }
}
