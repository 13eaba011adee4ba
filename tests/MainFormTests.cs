/*
 * Drives the WinForms main form on the forms thread against the simulated camera. It reads the
 * form's controls by name and its manager through the private hidManager field. WithForm gives
 * each test a fresh form and always closes it, disposes it and detaches the camera, so a failed
 * assertion does not leave a camera attached for the next test. The first test cycles through four
 * camera descriptions and checks the status text and the update button for each, then checks that
 * closing the form disconnects. The second clicks the update button and compares the simulated
 * EEPROM with the firmware and configuration the program bundles as resources.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HidManager;
using TalneNo;
using Xunit;

namespace Tests
{
    public class MainFormTests
    {
        private MainForm form;

        /// <summary>
        /// The finally block runs even when test throws, which is what keeps tests independent.
        /// </summary>
        private void WithForm(Action test)
        {
            TestSupport.OnFormsThread(() =>
            {
                this.form = new MainForm();
                try
                {
                    test();
                }
                finally
                {
                    this.form.Close();
                    this.form.Dispose();
                    SimulatedCamera.Attached = null;
                }
            });
        }

        /// <summary>
        /// The Controls string indexer searches only the form's direct children by Name and returns
        /// null when none matches. These properties therefore break if a control is moved into a
        /// container or renamed.
        /// </summary>
        private string Status => this.form.Controls["textBoxStatus"].Text;

        private Button UpdateButton => (Button)this.form.Controls["buttonUpdateFirmware"];

        private void WaitFor(string text)
        {
            // When Pump returns false, the failure message shows both the awaited text and the
            // status actually shown.
            Assert.True(TestSupport.Pump(() => this.Status.Contains(text)), "waiting for \"" + text + "\", showing \"" + this.Status + "\"");
        }

        private static byte[] Bundled(string suffix)
        {
            Assembly program = typeof(MainForm).Assembly;
            // Single throws unless exactly one manifest resource name ends with the suffix, so
            // each suffix must pick out one bundled file.
            using (Stream stream = program.GetManifestResourceStream(program.GetManifestResourceNames().Single(n => n.EndsWith(suffix))))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void ReportsEachCameraFoundAndSearchesAgainWhenItIsPulled() => this.WithForm(() =>
        {
            this.form.Show();
            Assert.Equal("Searching for QuadeRia Camera ...", this.Status);
            Assert.False(this.UpdateButton.Enabled);

            // Each tuple gives a description, a status line the form is expected to show, and
            // whether the update button should then be enabled. In order the cases expect: a
            // firmware update to another line's image for ProductID 24, a configuration update
            // when only the firmware is current, no update when both are, and refusal for an
            // unknown firmware name.
            var cameras = new[]
            {
                ("ProductID=24\nFirmwareVersion=3PO8_V1.10.000_140101\n", "Update Firmware: 3PO8_V1.15.311_150327", true),
                ("FirmwareVersion=SL8_V1.15.311_150327\n", "Update Config: SL8_SUNNY_Q8M07G_141010", true),
                ("FirmwareVersion=SL8_V1.15.311_150327\nCameraConfiguration=SL8_SUNNY_Q8M07G_141010\n", "Firmware in camera does not need updating", false),
                ("FirmwareVersion=XYZ_V9\n", "Unable to update firmware", false),
            };
            foreach (var (description, report, enabled) in cameras)
            {
                TestSupport.Attach(description);
                this.WaitFor(report);
                Assert.StartsWith("Connected to QuadeRia Solo8 Camera", this.Status);
                Assert.Equal(enabled, this.UpdateButton.Enabled);
                // Detaching makes the stub's reads fail, and the form is expected to go back to
                // searching with the button disabled before the next camera is attached.
                SimulatedCamera.Attached = null;
                this.WaitFor("Searching for QuadeRia Camera ...");
                Assert.False(this.UpdateButton.Enabled);
            }

            // Reflection on the private field ties this test to the name hidManager.
            Solo8HidManager manager = (Solo8HidManager)typeof(MainForm).GetField("hidManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
            TestSupport.Attach();
            Assert.True(TestSupport.Pump(() => manager.IsConnected));
            this.form.Close();
            // Checked without pumping, so closing the form is expected to disconnect before Close
            // returns.
            Assert.False(manager.IsConnected);
        });

        [Fact]
        public void UpdatesFirmwareThenConfigurationWithTheProgressBar() => this.WithForm(() =>
        {
            SimulatedCamera camera = TestSupport.Attach();
            this.form.Show();
            // The button is expected to become enabled for the default description, as for the
            // first two cases of the previous test.
            Assert.True(TestSupport.Pump(() => this.UpdateButton.Enabled));
            ProgressBar progressBar = (ProgressBar)this.form.Controls["progressBarUpdate"];
            int progressSeen = 0;

            this.UpdateButton.PerformClick();
            Assert.True(TestSupport.Pump(() =>
            {
                progressSeen = Math.Max(progressSeen, progressBar.Value);
                return this.Status.Contains("Camera Update Completed");
            }));
            // Status lines are expected in this order, joined by CRLF.
            Assert.Contains("Starting Firmware Update...\r\nStarting Configuration Update...\r\nCamera Update Completed", this.Status);
            Assert.True(progressSeen > 0);
            Assert.False(this.UpdateButton.Enabled);

            byte[] firmware = Bundled("SL8_V1.15.311_150327.img");
            byte[] configuration = Bundled("SL8_SUNNY_Q8M07G_141010.hex");
            // The firmware image is expected at EEPROM byte 0.
            Assert.Equal(firmware, camera.Eeprom.Take(firmware.Length));
            Assert.All(camera.Eeprom.Skip(firmware.Length).Take(256 - firmware.Length), b => Assert.Equal(0xFF, b));
            // The configuration is expected at page 1280, which is byte 1280 * 256 = 327680.
            Assert.Equal(configuration, camera.Eeprom.Skip(1280 * 256).Take(configuration.Length));
            Assert.All(camera.Eeprom.Skip(1280 * 256 + configuration.Length).Take(256 - configuration.Length), b => Assert.Equal(0xFF, b));
        });
    }
}
