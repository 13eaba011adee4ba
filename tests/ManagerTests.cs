/*
 * Exercises Solo8HidManager directly against the simulated camera behind the stub Win32 layer,
 * with every test run on the forms thread. Connected attaches a camera, connects with vendor
 * 0x2894 and product 0x22, and keeps both in fields. Dispose, which xUnit calls after each test
 * because the class is IDisposable, then releases the manager and detaches the camera. The tests
 * cover device matching, cached information strings, the asynchronous information read and its
 * cancellation, status decoding by interface version, the input-report loop with button events and
 * unplugging, and firmware and configuration updates with progress, errors and cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using HidManager;
using Xunit;

namespace Tests
{
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these fields never carry over between
        /// tests.
        /// </summary>
        private SimulatedCamera camera;
        private Solo8HidManager manager;

        private Solo8HidManager Connected(string overrides = "")
        {
            // The expected strings and the interface version 512 in later tests come from the
            // description TestSupport.Attach builds.
            this.camera = TestSupport.Attach(overrides);
            this.manager = new Solo8HidManager();
            // The stub reads the description's VendorID and ProductID as hex, so 0x22 matches a
            // description line ProductID=22.
            Assert.True(this.manager.Connect(0x2894, 0x22));
            return this.manager;
        }

        public void Dispose()
        {
            // Null-conditional because a test may fail before Connected ran.
            this.manager?.Dispose();
            SimulatedCamera.Attached = null;
        }

        [Fact]
        public void ConnectOpensOnlyAMatchingCameraThatIsPresent() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected();
            Assert.True(hid.IsConnected);
            Assert.Equal(this.camera.DevicePath, hid.DevicePath);
            Assert.Equal(0, hid.OpenError);

            // A second Connect with a product the camera does not have is expected to fail and
            // drop the existing connection, clearing DevicePath too.
            Assert.False(hid.Connect(0x2894, 0x24));
            Assert.False(hid.IsConnected);
            Assert.Null(hid.DevicePath);

            Assert.True(hid.Connect(0x2894, 0x22));
            hid.Disconnect();
            Assert.False(hid.IsConnected);
            SimulatedCamera.Attached = null;
            // With nothing attached the stub's device list is empty, so even the right IDs fail.
            Assert.False(hid.Connect(0x2894, 0x22));
        });

        [Fact]
        public void InformationIsReadOnceUntilReset() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected();
            Assert.Equal(512, hid.GetInterfaceVersion());
            Assert.Equal("QuadeRia Solo8 Camera", hid.GetProductName());
            Assert.Equal("SL8-000123", hid.GetSerialNumber());
            Assert.Equal("B", hid.GetHardwareRevision());
            Assert.Equal("F2", hid.GetFactoryRevision());
            Assert.Equal("SUNNY Q8M07G", hid.GetImageSensor());
            Assert.Equal("SL8_V1.10.000_140101", hid.GetFirmwareVersion());
            Assert.Equal("SL8_SUNNY_Q8M07G_140101", hid.GetCameraConfiguration());
            Assert.Equal("A1B2C3D4", hid.GetAuthSerialNumber());

            // Changing the camera's value leaves the manager's answer unchanged, showing the
            // string is cached after the first read.
            this.camera.Values["ProductName"] = "Renamed";
            Assert.Equal("QuadeRia Solo8 Camera", hid.GetProductName());
            // Clearing the cache makes the next call ask the camera again and see the new name.
            hid.ResetLocalVariables();
            Assert.Equal("Renamed", hid.GetProductName());
        });

        [Fact]
        public void ReadCameraInfoAsyncCompletesWithAllStringsOrAsCancelled() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected();
            ReadCameraInfoAsyncCompletedEventArgs completed = null;
            hid.ReadCameraInfoAsyncCompleted += (s, e) => completed = e;

            hid.ReadCameraInfoAsync();
            Assert.True(hid.IsBusy);
            // Only one asynchronous operation may run at a time; a second start while IsBusy
            // throws.
            Assert.Throws<InvalidOperationException>(() => hid.ReadCameraInfoAsync());
            // The completion handler is expected to run only while Pump processes messages, after
            // which IsBusy is false.
            Assert.True(TestSupport.Pump(() => completed != null));
            Assert.False(hid.IsBusy);
            CameraInformation info = completed.Result;
            Assert.Equal("QuadeRia Solo8 Camera", info.ProductName);
            Assert.Equal("SL8-000123", info.SerialNumber);
            Assert.Equal("B", info.HardwareRevision);
            Assert.Equal("F2", info.FactoryRevision);
            Assert.Equal("SUNNY Q8M07G", info.ImageSensor);
            Assert.Equal("SL8_V1.10.000_140101", info.FirmwareVersion);
            Assert.Equal("SL8_SUNNY_Q8M07G_140101", info.CameraConfiguration);
            Assert.Equal("A1B2C3D4", info.AuthSerialNumber);

            completed = null;
            hid.ResetLocalVariables();
            hid.ReadCameraInfoAsync();
            // Cancelling right after the start is expected to end the read as cancelled, not
            // completed. Reading Result then throws through RaiseExceptionIfNecessary.
            hid.CancelAsync();
            Assert.True(TestSupport.Pump(() => completed != null));
            Assert.True(completed.Cancelled);
            Assert.Throws<InvalidOperationException>(() => completed.Result);
        });

        [Fact]
        public void StatusCallsAskTheCameraFromInterfaceVersion2() => TestSupport.OnFormsThread(() =>
        {
            // FrameMode=2 should decode as HidVideoMode.YUV, FrameRate 29.97 should come back as
            // exactly 29.97, and Brightness -5 checks that a signed value survives.
            Solo8HidManager hid = this.Connected("FrameActive=1\nFrameMode=2\nFrameWidth=1280\nFrameHeight=720\nFrameRate=29.97\n"
                + "RoiX0=1\nRoiY0=2\nRoiX1=3\nRoiY1=4\nRoiMinX0=5\nRoiMinY0=6\nRoiMaxX1=7\nRoiMaxY1=8\n"
                + "Brightness=-5\nContrast=100\nSaturation=110\nSharpness=120\nMjpegYuvCurrent=1\nMjpegYuvSupported=3\nUsbSpeed=2\n");
            HidFrameStatus frame = hid.GetFrameStatus();
            Assert.True(frame.Active);
            Assert.Equal(HidVideoMode.YUV, frame.Mode);
            // The object arrays compare boxed values, so Width and Height must be ints and Rate a
            // double equal to 29.97.
            Assert.Equal(new object[] { 1280, 720, 29.97 }, new object[] { frame.Width, frame.Height, frame.Rate });
            HidRoiStatus roi = hid.GetRoiStatus();
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new[] { roi.X0, roi.Y0, roi.X1, roi.Y1, roi.MinX0, roi.MinY0, roi.MaxX1, roi.MaxY1 });
            HidVideoControlStatus control = hid.GetVideoControlStatus();
            Assert.Equal(new[] { -5, 100, 110, 120 }, new[] { control.Brightness, control.Contrast, control.Saturation, control.Sharpness });
            HidMjpegYuvStatus mode = hid.GetMjpegYuvStatus();
            Assert.Equal(new[] { 1, 3, 2 }, new[] { mode.Current, mode.Supported, mode.UsbSpeed });
        });

        [Fact]
        public void InterfaceVersion0GivesFixedStatusAndOldRoiSelect() => TestSupport.OnFormsThread(() =>
        {
            // With interface version 0 the overrides for Brightness and MjpegYuvCurrent should be
            // ignored in favour of fixed defaults. The region is still read, and the
            // authentication serial comes back empty.
            Solo8HidManager hid = this.Connected("InterfaceVersion=0\nRoiX1=640\nRoiY1=480\nBrightness=-5\nMjpegYuvCurrent=1\n");
            Assert.Equal(0, hid.GetInterfaceVersion());
            HidVideoControlStatus control = hid.GetVideoControlStatus();
            Assert.Equal(new[] { 0, 128, 128, 128 }, new[] { control.Brightness, control.Contrast, control.Saturation, control.Sharpness });
            HidMjpegYuvStatus mode = hid.GetMjpegYuvStatus();
            Assert.Equal(new[] { 0, 0, 0 }, new[] { mode.Current, mode.Supported, mode.UsbSpeed });
            HidRoiStatus roi = hid.GetRoiStatus();
            Assert.Equal(new[] { 640, 480 }, new[] { roi.X1, roi.Y1 });
            Assert.Equal("", hid.GetAuthSerialNumber());
        });

        [Fact]
        public void InputReportsUpdateStateRaiseButtonChangedAndReportAPulledCamera() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected("SensorState=1\nFrameWidth=1920\nFrameHeight=1080\nFrameRate=30\n");
            List<int> buttons = new List<int>();
            hid.ButtonChanged += e => buttons.Add(e.ButtonState);
            // FrameWidth only changes once the background input reports arrive, hence the Pump.
            Assert.True(TestSupport.Pump(() => hid.FrameWidth == 1920));
            Assert.Equal(new object[] { 1, 1080, 30.0 }, new object[] { hid.SensorState, hid.FrameHeight, hid.FrameRate });

            // The simulated camera reads its values when building each report, so the next input
            // report carries the new button state.
            this.camera.Values["ButtonState"] = "1";
            // The handler is expected to receive ButtonState 1, and the manager's property to
            // match it.
            Assert.True(TestSupport.Pump(() => buttons.Count == 1));
            Assert.Equal(1, buttons[0]);
            Assert.Equal(1, hid.ButtonState);

            int records = hid.InputRecordCount;
            // InputRecordCount should keep rising while the camera stays attached.
            Assert.True(TestSupport.Pump(() => hid.InputRecordCount > records));
            Assert.False(hid.InputError);
            SimulatedCamera.Attached = null;
            // After unplugging, the stub fails reads with ERROR_DEVICE_NOT_CONNECTED, and the
            // manager is expected to flag InputError.
            Assert.True(TestSupport.Pump(() => hid.InputError));
        });

        [Fact]
        public void UpdatesWriteFirmwareAndConfigurationPagesWithProgress() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected();
            // 1000 bytes fill three 256-byte pages and 232 bytes of a fourth. The cast wraps each
            // i * 7 into a byte.
            byte[] firmware = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            List<int> progress = new List<int>();
            AsyncCompletedEventArgs done = TestSupport.RunUpdate(hid, () => hid.UpdateFirmwareAsync(firmware), progress.Add);
            Assert.Null(done.Error);
            Assert.False(done.Cancelled);
            // Assert.Equal on the list checks every reported percentage and its order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 25, 50, 75 }, progress);
            Assert.Equal(firmware, this.camera.Eeprom.Take(1000));
            // The last page covers bytes 768 to 1023. Its 1024 - 1000 = 24 bytes past the image
            // should stay erased at 0xFF.
            Assert.All(this.camera.Eeprom.Skip(1000).Take(24), b => Assert.Equal(0xFF, b));

            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, firmware.Take(300).ToArray());
            // The file-path overload is expected to write the file's 300 bytes like the byte-array
            // overload.
            done = TestSupport.RunUpdate(hid, () => hid.UpdateCameraConfigurationAsync(file));
            File.Delete(file);
            Assert.Null(done.Error);
            Assert.Equal(firmware.Take(300), this.camera.Eeprom.Skip(1280 * 256).Take(300));
            // The configuration starts at byte 327680 and spans two pages. The second page holds
            // 512 - 300 = 212 bytes past the data, all expected to stay 0xFF.
            Assert.All(this.camera.Eeprom.Skip(1280 * 256 + 300).Take(212), b => Assert.Equal(0xFF, b));
        });

        [Fact]
        public void UpdateEndsInAnErrorOrCancelled() => TestSupport.OnFormsThread(() =>
        {
            Solo8HidManager hid = this.Connected();
            AsyncCompletedEventArgs done = TestSupport.RunUpdate(hid, () =>
            {
                hid.UpdateFirmwareAsync(new byte[256]);
                // The configuration update shares the busy state with the firmware update, so
                // starting it meanwhile throws.
                Assert.Throws<InvalidOperationException>(() => hid.UpdateCameraConfigurationAsync(new byte[256]));
                hid.CancelAsync();
            });
            Assert.True(done.Cancelled);

            // 2 * 65536 + 1 = 131073 bytes, one byte more than 512 full pages. The update is
            // expected to end with an Error rather than throw from the call.
            done = TestSupport.RunUpdate(hid, () => hid.UpdateCameraConfigurationAsync(new byte[2 * 65536 + 1]));
            Assert.NotNull(done.Error);

            // Detaching the camera once progress reports 10 percent or more makes the stub's
            // writes fail mid-update, and completion is expected to carry an Error.
            done = TestSupport.RunUpdate(hid, () => hid.UpdateFirmwareAsync(new byte[300 * 256]), percent =>
            {
                if (percent >= 10)
                {
                    SimulatedCamera.Attached = null;
                }
            });
            Assert.NotNull(done.Error);
        });
    }
}
