/*
 * Immutable snapshots of the status the camera reports: frame state, a region with its bounds,
 * four image controls, and MJPEG/YUV mode information. Each class only copies its constructor
 * arguments into get-only properties, with no range checks. The values are whatever the caller
 * decoded from the camera's reports. ManagerTests builds its expectations on these types, for
 * example Mode YUV from a frame mode of 2 and Rate 29.97.
 */
namespace HidManager;

/// <summary>
/// The mode byte of the video frame report: the same values as HID_MJPEG_ONLY_MODE and
/// HID_YUV_ONLY_MODE.
/// </summary>
public enum HidVideoMode
{
    /// <summary>
    /// A byte outside 1 and 2 cast to this enum gives an unnamed value, not an exception, so
    /// callers comparing Mode must allow for that.
    /// </summary>
    MJPEG = 1,
    YUV = 2
}

public class HidFrameStatus
{
    public HidFrameStatus(bool active, HidVideoMode mode, int width, int height, double rate)
    {
        this.Active = active;
        this.Mode = mode;
        this.Width = width;
        this.Height = height;
        // Rate is a double so fractional rates survive. ManagerTests expects exactly 29.97 back
        // from a camera described with that rate.
        this.Rate = rate;
    }

    public bool Active { get; }

    public HidVideoMode Mode { get; }

    public int Width { get; }

    public int Height { get; }

    public double Rate { get; }
}

public class HidRoiStatus
{
    /// <summary>
    /// Arguments are taken in the order X0, Y0, X1, Y1, then MinX0, MinY0, MaxX1, MaxY1.
    /// ManagerTests checks values 1 through 8 in that same order.
    /// </summary>
    public HidRoiStatus(int x0, int y0, int x1, int y1, int minX0, int minY0, int maxX1, int maxY1)
    {
        this.X0 = x0;
        this.Y0 = y0;
        this.X1 = x1;
        this.Y1 = y1;
        this.MinX0 = minX0;
        this.MinY0 = minY0;
        this.MaxX1 = maxX1;
        this.MaxY1 = maxY1;
    }

    public int X0 { get; }

    public int Y0 { get; }

    public int X1 { get; }

    public int Y1 { get; }

    public int MinX0 { get; }

    public int MinY0 { get; }

    public int MaxX1 { get; }

    public int MaxY1 { get; }
}

public class HidVideoControlStatus
{
    /// <summary>
    /// Values are signed ints: ManagerTests expects a brightness of -5. With interface version 0 it
    /// expects the fixed values 0, 128, 128, 128.
    /// </summary>
    public HidVideoControlStatus(int brightness, int contrast, int saturation, int sharpness)
    {
        this.Brightness = brightness;
        this.Contrast = contrast;
        this.Saturation = saturation;
        this.Sharpness = sharpness;
    }

    public int Brightness { get; }

    public int Contrast { get; }

    public int Saturation { get; }

    public int Sharpness { get; }
}

public class HidMjpegYuvStatus
{
    /// <summary>
    /// ManagerTests expects 0, 0, 0 from a version 0 camera, even when its description sets
    /// MjpegYuvCurrent.
    /// </summary>
    public HidMjpegYuvStatus(int current, int supported, int usbSpeed)
    {
        this.Current = current;
        this.Supported = supported;
        this.UsbSpeed = usbSpeed;
    }

    public int Current { get; }

    public int Supported { get; }

    public int UsbSpeed { get; }
}
