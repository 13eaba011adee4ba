/*
 * Holds the results the HID manager hands to callers. One is an immutable record of the camera's
 * eight information strings. Another is an AsyncCompletedEventArgs subclass that carries that
 * record to completion handlers. The third pairs button-change arguments with their own delegate.
 * The completion arguments keep the record behind RaiseExceptionIfNecessary, so a handler that
 * reads Result after a failed or cancelled read gets an exception instead of whatever record was
 * stored. The button delegate passes only its arguments, with no sender.
 */
namespace HidManager;

using System;
using System.ComponentModel;

/// <summary>
/// The eight information strings read from the camera, in the order DoReadCameraInfoThread passes
/// them.
/// </summary>
public class CameraInformation
{
    /// <summary>
    /// Each string is stored exactly as given, with no null or length checks.
    /// </summary>
    public CameraInformation(string productName, string serialNumber, string hardwareRevision, string factoryRevision, string imageSensor, string firmwareVersion, string cameraConfiguration, string authSerialNumber)
    {
        this.ProductName = productName;
        this.SerialNumber = serialNumber;
        this.HardwareRevision = hardwareRevision;
        this.FactoryRevision = factoryRevision;
        this.ImageSensor = imageSensor;
        this.FirmwareVersion = firmwareVersion;
        this.CameraConfiguration = cameraConfiguration;
        this.AuthSerialNumber = authSerialNumber;
    }

    public string ProductName { get; }

    public string SerialNumber { get; }

    public string HardwareRevision { get; }

    public string FactoryRevision { get; }

    public string ImageSensor { get; }

    public string FirmwareVersion { get; }

    public string CameraConfiguration { get; }

    public string AuthSerialNumber { get; }
}

/// <summary>
/// The handler receives the manager as sender. ManagerTests subscribes with a lambda and reads
/// e.Result and e.Cancelled.
/// </summary>
public delegate void ReadCameraInfoAsyncCompletedEventHandler(object sender, ReadCameraInfoAsyncCompletedEventArgs e);

public class ReadCameraInfoAsyncCompletedEventArgs : AsyncCompletedEventArgs
{
    /// <summary>
    /// May be null when the read failed or was cancelled. Result never hands it out in those cases.
    /// </summary>
    private readonly CameraInformation result;

    public ReadCameraInfoAsyncCompletedEventArgs(Exception error, bool cancelled, object userState, CameraInformation result)
        : base(error, cancelled, userState)
    {
        this.result = result;
    }

    /// <summary>
    /// Raises the stored error, or InvalidOperationException when cancelled, before the result is
    /// handed out.
    /// </summary>
    public CameraInformation Result
    {
        get
        {
            // AsyncCompletedEventArgs throws a TargetInvocationException with Error as the inner
            // exception when Error is set. When Cancelled is true it throws
            // InvalidOperationException, which ManagerTests expects after CancelAsync.
            this.RaiseExceptionIfNecessary();
            return this.result;
        }
    }
}

/// <summary>
/// Unlike the usual EventHandler pattern there is no sender argument, so a handler cannot tell
/// which manager raised it.
/// </summary>
public delegate void ButtonChangedEventHandler(ButtonChangedEventArgs e);

public class ButtonChangedEventArgs : EventArgs
{
    public ButtonChangedEventArgs(int buttonState)
    {
        this.ButtonState = buttonState;
    }

    /// <summary>
    /// The raw button value. ManagerTests expects 1 after the camera's ButtonState becomes 1.
    /// </summary>
    public int ButtonState { get; }
}
