/*
 * Finds a camera over HID, decides whether its firmware or configuration is out of date, and runs
 * the updates from data embedded in the assembly. The designer timer (250 ms) drives discovery:
 * `timer1_Tick` connects and sets `ReadCameraInfo`, and a later tick starts `ReadCameraInfoAsync`.
 * When that read completes, the handler matches the camera against `UpgradeList`, sets
 * `DoFirmwareUpdate` and `DoConfigurationUpdate`, loads the resource bytes and enables the button.
 * A click starts firmware (step 1) or configuration (step 2), and `hidManager_UpdateCompleted`
 * uses `updateStep` to chain the configuration update after the firmware one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using HidManager;
using System.Text.RegularExpressions;

namespace TalneNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// One row of the update table. The VID, PID and firmware regex select the row, and the two
        /// version strings are both the targets compared against the camera and the stems of the
        /// embedded resource names.
        /// </summary>
        public struct UpgradeInfo
        {
            public UInt16 Vid, Pid;
            public String FirmwareVersionMatchRE, FirmwareVersion, ConfigVersion;

            public UpgradeInfo(UInt16 _vid, UInt16 _pid, String _firmwareVersionMatchRE,
                String _firmwareVersion, String _configVersion)
            {
                Vid = _vid;
                Pid = _pid;
                FirmwareVersionMatchRE = _firmwareVersionMatchRE;
                FirmwareVersion = _firmwareVersion;
                ConfigVersion = _configVersion;
            }
        };

        private const UInt16 QuadeRia_VID = 0x2894;
        private const UInt16 Solo8_PID = 0x22;
        private const UInt16 Webcam3PO8_PID = 0x24;

        /// <summary>
        /// The order of entries matters, because the completion handler stops at the first entry
        /// whose IDs and pattern match.
        /// </summary>
        private List<UpgradeInfo> UpgradeList;

        private Solo8HidManager hidManager;
        /// <summary>
        /// Set when a connection is made and cleared once the read has been issued, so the camera
        /// info is read one tick after connecting.
        /// </summary>
        private bool ReadCameraInfo;
        private UInt16 CameraVid,CameraPid;
        private String CameraProductName, CameraSerialNumber, CameraFirmwareVersion, CameraConfiguration;
        private String UpdateFirmwareVersion, UpdateConfiguration;

        private bool DoFirmwareUpdate,DoConfigurationUpdate;
        private String FirmwareUpdateResourceName;
        private String ConfigUpdateResourceName;
        private byte[] FirmwareUpdateData;
        private byte[] ConfigUpdateData;

        /// <summary>
        /// `hidManager_UpdateCompleted` reads this to tell whether a firmware pass just finished
        /// and the configuration pass should follow.
        /// </summary>
        private int updateStep; // 1 - firmware,  2 - configuration
 
        public MainForm()
        {
            InitializeComponent();
            hidManager = new Solo8HidManager();
            hidManager.ReadCameraInfoAsyncCompleted += hidManager_ReadCameraInfoAsyncCompleted;
            hidManager.UpdateProgressChanged += hidManager_UpdateProgressChanged;
            hidManager.UpdateCompleted += hidManager_UpdateCompleted;

            // For example, a camera on PID 0x22 reporting "SL8a_V1.14..." skips the 3PO8 row
            // because its PID differs, and fails "SL8_.*", so the third row is the one used.
            UpgradeList = new List<UpgradeInfo>();
            UpgradeList.Add(new UpgradeInfo(QuadeRia_VID, Webcam3PO8_PID, "3PO8_.*", 
                "3PO8_V1.15.311_150327", "3PO8_SUNNY_Q8M07G_141010"));
            UpgradeList.Add(new UpgradeInfo(QuadeRia_VID, Solo8_PID, "SL8_.*", 
                "SL8_V1.15.311_150327", "SL8_SUNNY_Q8M07G_141010"));
            UpgradeList.Add(new UpgradeInfo(QuadeRia_VID, Solo8_PID, "SL8a_.*", 
                "SL8a_V1.15.311_150327", "SL8_AP1302_Q8M07G_150220"));
            UpgradeList.Add(new UpgradeInfo(QuadeRia_VID, Solo8_PID, "SL8b_.*", 
                "SL8b_V1.15.311_150327", "SL8_SUNNY_Q8M07G_141010"));
            UpgradeList.Add(new UpgradeInfo(QuadeRia_VID, Solo8_PID, "SL8c_.*", 
                "SL8c_V1.15.311_150327", "SL8_AP1302_Q8M07G_150220"));
       }

        /// <summary>
        /// Discovery begins on the first timer tick, and the button stays disabled until a camera
        /// read shows that an update is needed.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            textBoxStatus.Text = "Searching for QuadeRia Camera ...";
            timer1.Enabled = true;
            buttonUpdateFirmware.Enabled = false;
            DoFirmwareUpdate = false;
            DoConfigurationUpdate = false;
         }

        /// <summary>
        /// Closes the HID link on exit only when one is open.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (hidManager.IsConnected)
                hidManager.Disconnect();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Determine the state of connection with QuadeRia camera

            if (!hidManager.IsConnected)
            {
                // The Solo8 PID is tried before the 3PO8 PID. Whichever connects is stored in
                // `CameraVid` and `CameraPid`, which later filter `UpgradeList`.
                if (hidManager.Connect(QuadeRia_VID, Solo8_PID))
                {
                    CameraVid = QuadeRia_VID;
                    CameraPid = Solo8_PID;
                }
                else
                if (hidManager.Connect(QuadeRia_VID, Webcam3PO8_PID))
                {
                    CameraVid = QuadeRia_VID;
                    CameraPid = Webcam3PO8_PID;
                }
                // The info read is deferred to the next tick through the flag instead of being
                // started here.
                if (hidManager.IsConnected)
                    ReadCameraInfo = true;
            }
            else
            // we are connected, should stay connected, but check anyway
            {
                // An input error drops the link and resets the UI, so the following tick goes back
                // to searching through the connect branch once `IsConnected` reports false.
                if (hidManager.InputError)
                {
                    hidManager.Disconnect();
                    textBoxStatus.Text = "Searching for QuadeRia Camera ...";
                    buttonUpdateFirmware.Enabled = false;
                }
                else
                if (ReadCameraInfo)
                {
                    hidManager.ReadCameraInfoAsync();
                    ReadCameraInfo = false;
                }
            }
        }

        /// <summary>
        /// Firmware takes precedence. When both updates are needed, only firmware starts here, and
        /// the configuration pass is started from `hidManager_UpdateCompleted`. The button is
        /// disabled in every case so a second click cannot start another update.
        /// </summary>
        private void buttonUpdateFirmware_Click(object sender, EventArgs e)
        {
            if (DoFirmwareUpdate)
            {
                updateStep = 1;
                hidManager.UpdateFirmwareAsync(FirmwareUpdateData);
                textBoxStatus.Text += "Starting Firmware Update...\r\n";
            }
            else
            if (DoConfigurationUpdate)
            {
                updateStep = 2;
                hidManager.UpdateCameraConfigurationAsync(ConfigUpdateData);
                textBoxStatus.Text += "Starting Configuration Update...\r\n";
                }
                buttonUpdateFirmware.Enabled = false;
        }

        /// <summary>
        /// Manifest resource names carry a prefix, so a suffix match is used and the first name
        /// ending in `FindName` wins. Returns null when no name matches; otherwise returns a buffer
        /// sized to the stream length.
        /// </summary>
        private byte[] LoadResourceData(String FindName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();
            byte[] buffer = null;
            String resourceName = null;
            // Find resource that ends in FindName
            foreach (String st in resourceNames)
            {
                if (st.EndsWith(FindName))
                {
                    resourceName = st;
                    break;
                }
            }
            if (resourceName != null)
            {
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    Int32 fileLength = (Int32)stream.Length;
                    buffer = new Byte[fileLength];
                    stream.Read(buffer, 0, fileLength);
                }
            }
            return buffer;
        }

        /// <summary>
        /// On error or cancellation a message is shown and the handler returns, so the flags,
        /// loaded data and button keep their previous values.
        /// </summary>
        private void hidManager_ReadCameraInfoAsyncCompleted(object sender, ReadCameraInfoAsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(this, "Error during read camera information");
                return;
            }
            if (e.Cancelled)
            {
                MessageBox.Show(this, "Read camera information cancelled");
                return;
             }

            CameraInformation info = e.Result;

            CameraProductName = info.ProductName;
            CameraSerialNumber = info.SerialNumber;
            CameraFirmwareVersion = info.FirmwareVersion;
            CameraConfiguration = info.CameraConfiguration;

            // Both flags are cleared before matching, so the results of an earlier camera do not
            // carry over to the newly read one.
            bool ValidCamera = false;
            DoFirmwareUpdate = false;
            DoConfigurationUpdate = false;

            // is there an update available for this camera?
            foreach (UpgradeInfo ui in UpgradeList)
            {
                if (CameraVid == ui.Vid && CameraPid == ui.Pid)
                {
                    // Only the first entry whose VID, PID and pattern all match is used. Order
                    // matters: "SL8_.*" does not match "SL8a_..." because the underscore must
                    // follow "SL8", so the lettered variants reach their own entries.
                    if (Regex.Match(CameraFirmwareVersion, ui.FirmwareVersionMatchRE).Success)
                    {
                        // this camera is supported by the updater, so it's a valid camera
                        ValidCamera = true;
                        // firmware update needed?
                        int res = String.Compare(ui.FirmwareVersion, info.FirmwareVersion);
                        // `String.Compare` orders the strings as text, so a positive result means
                        // the target sorts after the camera's version. For example,
                        // "SL8_V1.15.311_150327" against "SL8_V1.14.200_140101" first differs at
                        // '5' versus '4', giving a positive result and an update. Equal strings
                        // give zero and no update.
                        if (res > 0)
                        {
                            DoFirmwareUpdate = true;
                            UpdateFirmwareVersion = ui.FirmwareVersion;
                            // The resource is located by suffix, for example
                            // "SL8_V1.15.311_150327.img".
                            FirmwareUpdateResourceName = ui.FirmwareVersion + ".img";
                        }
                        // config update needed?
                        res = String.Compare(ui.ConfigVersion, info.CameraConfiguration);
                        // The configuration check is independent of the firmware check, so either
                        // update, both, or neither may be flagged.
                        if (res > 0)
                        {
                            DoConfigurationUpdate = true;
                            UpdateConfiguration = ui.ConfigVersion;
                            // Configuration data is stored under the version string with a ".hex"
                            // suffix.
                            ConfigUpdateResourceName = ui.ConfigVersion + ".hex";
                        }
                        break; // No need to continue searching
                    }
                }
            }

            // A missing resource leaves the data field null and is reported in a message box.
            if (DoFirmwareUpdate)
            {
                FirmwareUpdateData = LoadResourceData(FirmwareUpdateResourceName);
                if (FirmwareUpdateData == null)
                {
                    MessageBox.Show(this, "Can not load resource: " + FirmwareUpdateResourceName);
                }
            }
            if (DoConfigurationUpdate)
            {
               ConfigUpdateData = LoadResourceData(ConfigUpdateResourceName);
               if (ConfigUpdateData == null)
                {
                    MessageBox.Show(this, "Can not load resource: " + ConfigUpdateResourceName);
                }
           }

            // The status text is replaced rather than appended, so each new camera read starts a
            // fresh report.
            textBoxStatus.Text = "Connected to " + CameraProductName + "\r\n";

            // report status
            if (!ValidCamera)
            {
                textBoxStatus.Text += "Camera Firmware: " + CameraFirmwareVersion + "\r\n";
                textBoxStatus.Text += "Unable to update firmware\r\n";
            }
            else
            if (!DoFirmwareUpdate && !DoConfigurationUpdate)
            {
                textBoxStatus.Text += "Firmware in camera does not need updating\r\n";
            }
            else
            if (DoFirmwareUpdate)
            {
                textBoxStatus.Text += "Camera Firmware: " + CameraFirmwareVersion + "\r\n";
                textBoxStatus.Text += "Update Firmware: " + UpdateFirmwareVersion + "\r\n";
            }
            else
            if (DoConfigurationUpdate)
            {
                textBoxStatus.Text += "Camera Config: " + CameraConfiguration + "\r\n";
                textBoxStatus.Text += "Update Config: " + UpdateConfiguration + "\r\n";
            }
            
            // enable update button
            buttonUpdateFirmware.Enabled = DoFirmwareUpdate || DoConfigurationUpdate;
        }

        private void hidManager_UpdateProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The percentage goes straight to the bar, whose default range is 0 to 100.
            progressBarUpdate.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Completion of either update pass lands here. A successful firmware pass with
        /// configuration still pending starts the second pass; any other success reports
        /// completion.
        /// </summary>
        private void hidManager_UpdateCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
                MessageBox.Show(this, "Error during Update");
            else
            if (e.Cancelled)
                MessageBox.Show(this, "Update Cancelled");
            else
            if (DoConfigurationUpdate && updateStep == 1)
            {
                // next step - update configuration
                updateStep = 2;
                // Setting `updateStep` to 2 before starting means the next completion falls
                // through to the final message instead of chaining again.
                hidManager.UpdateCameraConfigurationAsync(ConfigUpdateData);
                textBoxStatus.Text += "Starting Configuration Update...\r\n";
            }
            else
            {
                textBoxStatus.Text += "Camera Update Completed\r\n";
            }

            // The bar is reset after every completion, including errors, cancellations and the
            // chained start.
            progressBarUpdate.Value = 0;
        }

    }
}
