// Stand-in for the USB camera itself: a device, so it is not rebuilt. It answers the HID reports
// that Solo8HidManager sends, from a description of Key=Value lines (VendorID and ProductID in
// hex, InterfaceVersion, the eight information strings and the status values it reports; a
// missing one is 0 or empty), and holds an EEPROM of 7 sectors of 256 pages of 256 bytes.
// At most one camera is attached: tests set Attached; the program takes the description file
// named by the environment variable SIM_CAMERA, and the camera is attached while that file exists.
namespace HidManager;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

public class SimulatedCamera
{
    private const int PageSize = 256;
    private const int PageCount = 7 * 256;

    private static readonly string[] InfoKeys = { "ProductName", "SerialNumber", "HardwareRevision", "FactoryRevision", "ImageSensor", "FirmwareVersion", "CameraConfiguration", "AuthSerialNumber" };

    private static readonly object attachLock = new object();

    private static SimulatedCamera attached;

    /// <summary>The description's values by key; a change shows in the next reports.</summary>
    public readonly ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string, string>();

    /// <summary>The EEPROM, erased (0xFF) at start.</summary>
    public readonly byte[] Eeprom = new byte[PageCount * PageSize];

    private readonly byte[] pageBuffer = new byte[PageSize];

    private byte select;

    private int infoPiece;

    private byte eepromFunction;

    private int eepromPage;

    private byte eepromDone;

    private byte eepromResult;

    private bool bufferReady;

    public SimulatedCamera(string description)
    {
        foreach (string line in description.Split('\n'))
        {
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                this.Values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        for (int i = 0; i < this.Eeprom.Length; i++)
        {
            this.Eeprom[i] = 0xFF;
        }
    }

    /// <summary>
    /// The camera plugged in now, or null. With SIM_CAMERA set, it is the camera described by that
    /// file while the file exists, loaded again when the file comes back.
    /// </summary>
    public static SimulatedCamera Attached
    {
        get
        {
            string file = Environment.GetEnvironmentVariable("SIM_CAMERA");
            lock (attachLock)
            {
                if (!string.IsNullOrEmpty(file))
                {
                    if (!File.Exists(file))
                    {
                        attached = null;
                    }
                    else if (attached == null)
                    {
                        attached = new SimulatedCamera(File.ReadAllText(file));
                    }
                }
                return attached;
            }
        }
        set
        {
            lock (attachLock)
            {
                attached = value;
            }
        }
    }

    public string DevicePath
    {
        get
        {
            return string.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}#simulated#{{4d1e55b2-f16f-11cf-88cb-001111000030}}", this.Number("VendorID", 16), this.Number("ProductID", 16));
        }
    }

    internal int Number(string key, int numberBase = 10)
    {
        return this.Values.TryGetValue(key, out string text) && text.Length > 0 ? Convert.ToInt32(text, numberBase) : 0;
    }

    private int Rate(string key)
    {
        return this.Values.TryGetValue(key, out string text) && text.Length > 0 ? (int)Math.Round(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture) * 100) : 0;
    }

    private static void Put16(byte[] report, int index, int value)
    {
        report[index] = (byte)value;
        report[index + 1] = (byte)(value >> 8);
    }

    /// <summary>The report of the last select received: byte 0 the report ID, byte 1 the select.</summary>
    internal byte[] NextInputReport()
    {
        lock (this)
        {
            byte[] report = new byte[25];
            report[1] = this.select;
            switch (this.select)
            {
                case 0:
                    Put16(report, 2, this.Number("InterfaceVersion"));
                    report[4] = (byte)this.Number("ButtonState");
                    report[5] = (byte)this.Number("SensorState");
                    Put16(report, 6, this.Number("FrameWidth"));
                    Put16(report, 8, this.Number("FrameHeight"));
                    Put16(report, 10, this.Rate("FrameRate"));
                    break;
                case 1:
                case 5:
                    string[] roi = { "RoiX0", "RoiY0", "RoiX1", "RoiY1", "RoiMinX0", "RoiMinY0", "RoiMaxX1", "RoiMaxY1" };
                    for (int i = 0; i < roi.Length; i++)
                    {
                        Put16(report, 2 + 2 * i, this.Number(roi[i]));
                    }
                    break;
                case 4:
                    report[2] = (byte)this.Number("FrameActive");
                    report[3] = (byte)this.Number("FrameMode");
                    Put16(report, 4, this.Number("FrameWidth"));
                    Put16(report, 6, this.Number("FrameHeight"));
                    Put16(report, 8, this.Rate("FrameRate"));
                    break;
                case 6:
                    Put16(report, 2, this.Number("Brightness"));
                    Put16(report, 4, this.Number("Contrast"));
                    Put16(report, 6, this.Number("Saturation"));
                    Put16(report, 8, this.Number("Sharpness"));
                    break;
                case 7:
                    report[2] = (byte)this.Number("MjpegYuvCurrent");
                    report[3] = (byte)this.Number("MjpegYuvSupported");
                    report[4] = (byte)this.Number("UsbSpeed");
                    break;
                case 240:
                    report[2] = this.eepromFunction;
                    Put16(report, 3, this.eepromPage);
                    report[5] = this.eepromDone;
                    report[6] = this.eepromResult;
                    report[7] = (byte)(this.bufferReady ? 1 : 0);
                    Put16(report, 8, this.BufferChecksum());
                    break;
                default:
                    if (this.select >= 64 && this.select < 64 + InfoKeys.Length)
                    {
                        // A string of up to 32 bytes comes as piece 0, then piece 16, then again.
                        this.Values.TryGetValue(InfoKeys[this.select - 64], out string text);
                        byte[] ascii = Encoding.ASCII.GetBytes(text ?? "");
                        report[2] = (byte)this.infoPiece;
                        Array.Copy(ascii, Math.Min(this.infoPiece, ascii.Length), report, 3, Math.Max(0, Math.Min(16, ascii.Length - this.infoPiece)));
                        this.infoPiece = 16 - this.infoPiece;
                    }
                    break;
            }
            return report;
        }
    }

    private int BufferChecksum()
    {
        int sum = 0;
        foreach (byte value in this.pageBuffer)
        {
            sum += value;
        }
        return sum & 0xFFFF;
    }

    /// <summary>Carries out one output report: byte 1 the command, then its arguments.</summary>
    internal void OutputReport(byte[] report)
    {
        lock (this)
        {
            int page = report[2] | report[3] << 8;
            switch (report[1])
            {
                case 1:
                case 2:
                    this.select = report[2];
                    this.infoPiece = 0;
                    break;
                case 240:
                    bool sectorStart = page % 256 == 0 && page < PageCount;
                    if (sectorStart)
                    {
                        for (int i = page * PageSize; i < (page + 256) * PageSize; i++)
                        {
                            this.Eeprom[i] = 0xFF;
                        }
                    }
                    this.EepromDone(1, page, sectorStart);
                    break;
                case 243:
                    this.bufferReady = report[2] == 240;
                    Array.Copy(report, 3, this.pageBuffer, report[2], 16);
                    break;
                case 244:
                    bool programmed = this.bufferReady && page < PageCount;
                    if (programmed)
                    {
                        Array.Copy(this.pageBuffer, 0, this.Eeprom, page * PageSize, PageSize);
                    }
                    this.EepromDone(4, page, programmed);
                    break;
            }
        }
    }

    private void EepromDone(byte function, int page, bool success)
    {
        this.eepromFunction = function;
        this.eepromPage = page;
        this.eepromDone = 1;
        this.eepromResult = (byte)(success ? 0 : 1);
        this.bufferReady = false;
    }
}
