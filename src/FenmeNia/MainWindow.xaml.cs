/*
 * Runs one firmware update of the cooling device, either from the Update button or silently
 * through the -v and -f command-line switches. At startup the image file beside the executable is
 * checked against the configured model, and the device is opened. A background detection loop then
 * keeps reopening the device and rereading its firmware version whenever it drops. Each new
 * connection compares that version with the image's and sets the Updatable flags. An update runs
 * on a second BackgroundWorker, and its final check depends on the detection loop having
 * reconnected the device and refreshed Current_Version_P13. Results go to the log, message boxes
 * or the registry.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using EldeVel;
using StaticClass;
using System.Windows;
using System.Windows.Controls;
namespace FenmeNia
{
    public partial class MainWindow : Window
    {
        #region variable
        const string AppName = "PELRAVEL Update Tool";
        private LogWriter log = new LogWriter("FenmeNia.log");
        /// <summary>
        /// Kept for Window_Closing, which works out GUI versus command-line mode from the same
        /// switches as the constructor.
        /// </summary>
        private string[] pargs = Environment.GetCommandLineArgs();
        /// <summary>
        /// Runs UpdateTask_FW for the button path; the -f path calls UpdateTask_FW directly
        /// instead.
        /// </summary>
        private readonly BackgroundWorker FWUpdateWorker_FW = new BackgroundWorker();
        /// <summary>
        /// Runs DetectTask for the life of the window; it is the only code that reopens the device
        /// after it drops.
        /// </summary>
        private readonly BackgroundWorker FWUpdateWorker_Detect = new BackgroundWorker();
        private Class_P13_Coreliquid device_P13 = new Class_P13_Coreliquid();
        private Class_Dashboard_4490 device_4490 = new Class_Dashboard_4490();
        /// <summary>
        /// Loop condition for DetectTask, written from the UI thread and read on the worker thread;
        /// clearing it ends the loop after its current one-second pause.
        /// </summary>
        private bool IsDetectWorkerRun = false;
        private bool isP13Connected = false;
        private string Binfile_Path_P13 = "";
        /// <summary>
        /// Firmware version read from the device with any PELRAVEL_ prefix removed, such as ABC_v10;
        /// compared as a string with Binfile_Version_P13.
        /// </summary>
        private string Current_Version_P13 = "0";
        /// <summary>
        /// Model and version taken from the image file name, such as ABC_v12 for
        /// PELRAVEL_ABC_v12.img.
        /// </summary>
        private string Binfile_Version_P13 = "0";
        private string Binfile_ModelName_P13 = ""; // From bin file
        /// <summary>
        /// Model name read from the config file; when it is empty the image's model is not checked
        /// and DetectTask uses its default IDs.
        /// </summary>
        private string IniModelName = "";
        /// <summary>
        /// Update flags: 0 means no update and bit 0x01 means the image should be flashed; set by
        /// CheckUpdate, and cleared by the -f path when its checks fail.
        /// </summary>
        private byte Updatable = 0b00;
        private bool IsPassed_CheckConnect;
        private bool IsPassed_CheckBinfile;
        private bool IsPassed_CheckVersion;
        /// <summary>
        /// Set only by the final check in UpdateTask_FW; it decides the result message, the
        /// registry value and the restart prompt.
        /// </summary>
        private bool IsFWUpdateSuccess_FW = false;
        public int _ProgressBar_Count;
        /// <summary>
        /// Can be set from worker threads because the bar is updated through the dispatcher, while
        /// the backing field changes at once, so later additions build on the new count before the
        /// bar shows it. Values above 100 are held at the ProgressBar's Maximum.
        /// </summary>
        public int ProgressBar_Count
        {
            set
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar_FWUpdate.Value = value;
                }));

                _ProgressBar_Count = value;
            }
            get
            {
                return _ProgressBar_Count;
            }
        }
        #endregion

        #region GUI

        #region MainWindow
        /// <summary>
        /// Startup order matters. The config model name must be read before CheckBinfile compares
        /// against it. The device is also opened once here, so a connected device is
        /// version-checked before any switch is handled.
        /// </summary>
        public MainWindow()
        {
            log.Log_Write("//==================== Start PELRAVEL Update Tool ====================//");
            InitializeComponent();
            TextBlock_APVersion.Text = GetType().Assembly.GetName().Version.ToString();
            this.FWUpdateWorker_FW.DoWork += this.UpdateTask_FW;
            this.FWUpdateWorker_FW.RunWorkerCompleted += this.FWUpdateCompletedEventHanlder_FW;

            // Load device model from config file
            IniModelName = IniConfig.GetDeviceModelName("P13");

            // Check binfile first (doesn't require hardware)
            IsPassed_CheckBinfile = CheckBinfile();
            
            // Initialize device with model name from config
            if (!string.IsNullOrEmpty(IniModelName))
            {
                log.Log_Write("// Device Model from config: " + IniModelName);
            }
            
            // A successful Init goes straight to P13ConnectChanged, which reads the version and
            // sets Updatable; the -f path below relies on those results.
            if (device_P13.Init(0, IniModelName))
            {
                Thread.Sleep(10);
                // Device connected - check version and enable UI
                P13ConnectChanged(true);
            }

            string[] arr = Environment.GetCommandLineArgs();
            int indexV = Array.IndexOf<string>(arr, "-v");
            int indexF = Array.IndexOf<string>(arr, "-f");
            // Either -v or -f selects silent mode; -t takes effect only inside CheckUpdate.
            bool isGuiMode = (indexV == -1) && (indexF == -1);
            
            // Always start detection worker to monitor device connection
            StartFWUpdateWorkerDetect();
            
            // Detection is already running at this point, so during a silent update the device can
            // be reopened and its version refreshed for the final check.
            if (!isGuiMode)
            {
                Visibility = Visibility.Hidden;
                if (indexV > -1)
                {
                    log.Log_Write("// Command - v");
                    // -v wins over -f when both are given; it only records the check results and
                    // flashes nothing.
                    WriteRegistry();
                }
                else
                {
                    if (indexF != -1)
                    {
                        log.Log_Write("// Command - f");
                        // All three results must hold, and Updatable still decides whether
                        // anything is flashed.
                        if (isP13Connected && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                        {
                            if (Updatable > 0)
                                log.Log_Write("// Start FW update.");
                            else
                                log.Log_Write("// No need to update.");
                        }
                        else
                        {
                            Updatable = 0;
                            log.Log_Write("// Check fail, stop FW update.");
                            this.Close();
                        }

                        // Only bit 0x01, as set by CheckUpdate or forced by -t, leads to flashing.
                        if (Updatable == 0x01 || Updatable == 0x03)
                        {
                            KillExe();
                            // Runs the update synchronously on the UI thread with null arguments,
                            // so progress goes only to the hidden bar and
                            // FWUpdateCompletedEventHanlder_FW with its message boxes is not used.
                            this.UpdateTask_FW(null, null);
                            log.Log_Write("// UpdateFW - " + IsFWUpdateSuccess_FW.ToString());
                            // Stores True or False, taken from the boolean passed as the value.
                            CRegistry.SetKeyValue("", "UpdateFW", IsFWUpdateSuccess_FW, Microsoft.Win32.RegistryValueKind.String);
                        }
                        // Pauses 2000 ms before the process exits.
                        Thread.Sleep(2000);
                    }
                }
            }
            if (!isGuiMode)
            {
                // Silent runs always exit with code 1; results are reported through the registry
                // and the log instead.
                int exitCode = 1;
                Close();
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Refuses to close while the update worker is busy. Otherwise it releases the device and,
        /// in GUI mode after a successful update, offers a system restart.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            int indexV = Array.IndexOf<string>(pargs, "-v");
            int indexF = Array.IndexOf<string>(pargs, "-f");
            bool isGuiMode = (indexV == -1) && (indexF == -1);

            if (FWUpdateWorker_FW.IsBusy)
            {
                MessageBox.Show("FW updating, please wait.", AppName);
                e.Cancel = true;
                return;
            }
            // Detection stops and the device handle is closed only after the busy check, so an
            // update in progress keeps its device and its reconnects.
            StopFWUpdateWorkerDetect();
            device_P13.CloseDevice();

            if (isGuiMode && IsFWUpdateSuccess_FW)
            {
                var ret = MessageBox.Show("You must restart your system to take effect.\n Click Yes to restart now or click No to restart later.", "LED Update Tool", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (ret == MessageBoxResult.Yes)
                {
                    WindowsRestart.DoExitWin(2);
                }

            }
            log.Log_Write("//==================== End PELRAVEL Update Tool ====================//");
        }

        /// <summary>
        /// Starts the background update when none is running. The bar is reset both directly and
        /// through ProgressBar_Count, so the queued dispatcher update also shows 0.
        /// </summary>
        private void Button_UpdateFW_Click(object sender, RoutedEventArgs e)
        {

            KillExe();
            if (!this.FWUpdateWorker_FW.IsBusy)
            {
                Button_UpdateFW.IsEnabled = false;
                TextBlock_CurrentVerFW.Text = "Updating...";
                log.Log_Write("// FW update UI - Start update FW");
                ProgressBar_FWUpdate.Value = 0.0;
                ProgressBar_Count = 0;
                // UpdateTask_FW runs on the worker thread, and FWUpdateCompletedEventHanlder_FW
                // runs back on the UI thread when it ends.
                this.FWUpdateWorker_FW.RunWorkerAsync();
                return;
            }
            MessageBox.Show("FW updating, please wait.", AppName);
        }
        #endregion

        #region P13 connect change
        /// <summary>
        /// Acts only on a change of state, so DetectTask's repeated one-second calls do nothing
        /// while the state stays the same. It is called from both the UI thread and the detection
        /// worker, so UI changes go through the dispatcher.
        /// </summary>
        private void P13ConnectChanged(bool Connected = false)
        {
            if (Connected)
            {
                if (!isP13Connected)
                {
                    isP13Connected = true;
                    log.Log_Write("// P13 Connected.");
                    
                    // Reads the device's firmware version on every new connection; after a flash,
                    // this is what refreshes Current_Version_P13 for the final check in
                    // UpdateTask_FW.
                    IsPassed_CheckVersion = CheckVersion();

                    // Enable Update button only when BOTH binfile and version checks pass
                    if (IsPassed_CheckBinfile && IsPassed_CheckVersion)
                    {
                        // While an update is running the button stays disabled and the status text
                        // keeps showing Updating....
                        if (!FWUpdateWorker_FW.IsBusy)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                TextBlock_CurrentVerFW.Text = "FW:\t" + Current_Version_P13;                               
                                Button_UpdateFW.IsEnabled = true;
                            }));
                        }
                    }
                    

                    // Runs even when the checks failed, comparing whatever versions are held at
                    // that moment.
                    CheckUpdate();
                }
            }
            else
            {
                if (isP13Connected)
                {


                    isP13Connected = false;
                    log.Log_Write("// P13 Disconnect.");

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The Updating... text is kept while the update worker runs, even though
                        // the device drops after the reset it sends.
                        if (!FWUpdateWorker_FW.IsBusy)
                        {
                            TextBlock_CurrentVerFW.Text = "Waiting for device connect...";
                        }
                        
                        Button_UpdateFW.IsEnabled = false;
                    }));
                }
            }
        }
        #endregion

        /// <summary>
        /// Takes the last entry that GetFiles returns for PELRAVEL_*.img in the executable's folder
        /// and splits its name on underscores; for PELRAVEL_ABC_v12.img the model is ABC and the
        /// version ABC_v12. If no file matches, or the name has fewer than three parts, an
        /// IndexOutOfRangeException is thrown and the catch turns it into false.
        /// </summary>
        private bool CheckBinfile()
        {
            bool ret = true;
            DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            try
            {
                FileInfo[] files_P13 = directory.GetFiles("PELRAVEL_*.img");
                Binfile_Path_P13 = files_P13[files_P13.GetUpperBound(0)].FullName;
                string fileName_P13 = files_P13[files_P13.GetUpperBound(0)].Name;
                long length_P13 = files_P13[files_P13.GetUpperBound(0)].Length;
                Binfile_ModelName_P13 = fileName_P13.Split('_')[1];
                Binfile_Version_P13 = Binfile_ModelName_P13 + "_" + fileName_P13.Split('_')[2];
                Binfile_Version_P13 = Binfile_Version_P13.Replace(".img", "");
                TextBlock_ObjectVerFW.Text = "FW:\t" + Binfile_Version_P13;
                log.Log_Write("// CheckBinfile - FW:\t " + Binfile_Version_P13);
                
                // Strict model name validation if ini file has model name
                if (!string.IsNullOrEmpty(IniModelName))
                {
                    // The comparison is ordinal, so case must match exactly; a mismatch fails the
                    // check, but the image path and version stay set.
                    if (string.Compare(Binfile_ModelName_P13, IniModelName, StringComparison.Ordinal) != 0)
                    {
                        log.Log_Write("// CheckBinfile - ModelName mismatch: Bin file=" + Binfile_ModelName_P13 + ", Config=" + IniModelName);
                        ret = false;
                    }
                    else
                    {
                        log.Log_Write("// CheckBinfile - ModelName match: " + Binfile_ModelName_P13);
                    }
                }
                else
                {
                    log.Log_Write("// CheckBinfile - Config file ModelName is empty, skip consistency check");
                }
            }
            catch
            {
                log.Log_Write("// CheckBinfile - Load LED Binfile fail");
                ret = false;
            }

            log.Log_Write("// CheckBinfile: " + ret.ToString());
            return ret;
        }

        /// <summary>
        /// Asks the device for its connection response and keeps its firmware string; on failure it
        /// returns false and Current_Version_P13 keeps its previous value.
        /// </summary>
        private bool CheckVersion()
        {
            Class_P13_Coreliquid.P13ResponsePacket Conn;
            bool ret_FW = device_P13.Get_Conn(out Conn);
            if (ret_FW)
            {
                Class_P13_Coreliquid.ConnResponse result = Conn.body as Class_P13_Coreliquid.ConnResponse;
                Current_Version_P13 = result.Version.Firmware;
                
                // Remove PELRAVEL_ prefix if present for comparison
                if (!string.IsNullOrEmpty(Current_Version_P13) && Current_Version_P13.StartsWith("PELRAVEL_"))
                {
                    // The prefix is removed so the string has the same name_version form as
                    // Binfile_Version_P13, which is built without it.
                    Current_Version_P13 = Current_Version_P13.Substring("PELRAVEL_".Length);
                }
                
                log.Log_Write("// CheckVersion - FW: " + Current_Version_P13);
            }
            
            return ret_FW;
        }

        private bool CheckConnect()
        {
            log.Log_Write("// CheckConnect - Waiting for device 30s.");
            DateTime start = DateTime.Now;
            while (!isP13Connected)
            {
                if (DateTime.Now - start > TimeSpan.FromSeconds(30))
                {
                    break;
                }
            }
             
            if (device_4490.IsConnected_4490)
            {
                log.Log_Write("// CheckConnect - 4490 Connected. 0x" + device_4490.ConnectedPid_Panel.ToString("X"));
            }
            else
            {
                log.Log_Write("// CheckConnect - 4490 device not connected in 30s.");
            }
            return device_4490.IsConnected_4490;
        }

        /// <summary>
        /// Sets 0x01 only when both versions have the form name_vN with the same name and the image
        /// number is higher; for image ABC_v12 and device ABC_v10, 12 &gt; 10 sets the flag. A
        /// version that does not split into two parts or parse, or a differing name, resets
        /// Updatable to 0. An equal string or a lower number leaves it unchanged.
        /// </summary>
        private byte CheckUpdate()
        {
            string[] arr = Environment.GetCommandLineArgs();
            int indexT = Array.IndexOf<string>(arr, "-t");
            if (Current_Version_P13 != Binfile_Version_P13)
            {
                string[] val_parts = Binfile_Version_P13.Split('_');
                if (val_parts.Length != 2)
                {
                    Updatable = 0;
                    return Updatable;
                }
                string val_ver_name = val_parts[0];
                // Every v is removed before parsing, so v12 parses as 12, and a number with any
                // other letter fails to parse.
                if (!long.TryParse(val_parts[1].Replace("v", ""), out var val_ver))
                {
                    Updatable = 0;
                    return Updatable;
                }

                string[] cur_parts = Current_Version_P13.Split('_');
                if (cur_parts.Length != 2)
                {
                    Updatable = 0;
                    return Updatable;
                }
                string cur_ver_name = cur_parts[0];
                if (!long.TryParse(cur_parts[1].Replace("v", ""), out var cur_ver))
                {
                    Updatable = 0;
                    return Updatable;
                }

                if (val_ver_name != cur_ver_name)
                {
                    Updatable = 0;
                    return Updatable;
                }

                // The early return skips both the -t override and the log line.
                if (val_ver > cur_ver)
                {
                    Updatable |= 0x01;
                    return Updatable;
                }
            }

            // -t forces an update whenever the comparison did not already return, including when
            // the versions are equal.
            if (indexT > -1)
                Updatable = 0x01;
            log.Log_Write("// CheckUpdate - Updatable: " + Updatable.ToString());
            return Updatable;
        }

        #region Write Registry
        /// <summary>
        /// Clears the key's existing values first, so values from an earlier run do not remain.
        /// Updatable is written only when the image check passed, while both version strings are
        /// always written, even if still 0.
        /// </summary>
        private void WriteRegistry()
        {
            if (CRegistry.IsKeyExist(""))
            {
                CRegistry.DeleteAllKey("");
            }
            if (IsPassed_CheckBinfile)
            {
                CRegistry.SetKeyValue("", "Updatable", Updatable.ToString(), Microsoft.Win32.RegistryValueKind.String);
            }

            CRegistry.SetKeyValue("", "Current_Version_P13", Current_Version_P13, Microsoft.Win32.RegistryValueKind.String);
            CRegistry.SetKeyValue("", "Binfile_Version_P13", Binfile_Version_P13, Microsoft.Win32.RegistryValueKind.String);
            
            CRegistry.SetKeyValue("", "LED Version", Current_Version_P13, Microsoft.Win32.RegistryValueKind.String);

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string revision = version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision.ToString("00");
            CRegistry.SetKeyValue("", "Tool Version", revision, Microsoft.Win32.RegistryValueKind.String);
        }
        #endregion

        #region Update Work
        private void FWUpdateEventHanlder(object sender, EventArgs e)
        {
            ProgressBar_Count = (int)sender;
        }

        /// <summary>
        /// Installs the driver and counts devices matching the given instance string. If none is
        /// found, it calls Set_ForceUpgrade and polls up to ten more times, one second apart. It
        /// then flashes the image and sends reset through the upgrade command, and finally waits up
        /// to 20 seconds for the detection loop to report the image's version.
        /// </summary>
        private void UpdateTask_FW(object sender, DoWorkEventArgs e)
        {
            int Connected_count = 0;

            // Example progress: 5, then 15 after the driver step, 30 after Set_ForceUpgrade, plus
            // 15 per poll, plus 30 after flashing, then 1 per half-second check.
            ProgressBar_Count = 5;
            Class_P13_Coreliquid.DriverInstall_P13();
            ProgressBar_Count = ProgressBar_Count + 10;

            Thread.Sleep(1000);
            Connected_count = Class_P13_Coreliquid.GetConnectedDeviceCount("VID_33C3&PID_6677");

            if (Connected_count == 0)
            {

                device_P13.Set_ForceUpgrade(out _);
                ProgressBar_Count = ProgressBar_Count + 15;
                Thread.Sleep(1000);

                int WaitCount = 10;
                int Sleeptime = 0;
                do
                {
                    Connected_count = Class_P13_Coreliquid.GetConnectedDeviceCount("VID_33C3&PID_6677");
                    ProgressBar_Count = ProgressBar_Count + 15;
                    if (Connected_count != 0)
                        break;
                    Thread.Sleep(1000);
                    Sleeptime++;
                } while (Connected_count == 0 && Sleeptime < WaitCount);
            }

            // Flashing happens only when exactly one matching device is counted; with none or
            // several, the flash and reset are skipped and the outcome rests on the final check
            // alone.
            if (Connected_count == 1)
            {
                // The image path is quoted so spaces in the folder survive the command line; reset
                // is sent after the image.
                Class_P13_Coreliquid.RunUpgcmd("image \"" + Binfile_Path_P13 + "\"");
                Class_P13_Coreliquid.RunUpgcmd("shcmd \"reset\"");
                ProgressBar_Count = ProgressBar_Count + 30;
                Thread.Sleep(1000);
            }

            DateTimeOffset start = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(20));
            while (DateTimeOffset.UtcNow < start)
            {
                ProgressBar_Count = ProgressBar_Count + 1;
                // Both values are written by the detection worker through P13ConnectChanged and
                // CheckVersion. Success therefore needs the device to reconnect after the reset
                // and report exactly Binfile_Version_P13.
                if (isP13Connected && IsPassed_CheckVersion)
                {
                    if ((Current_Version_P13 == Binfile_Version_P13))
                    {
                        IsFWUpdateSuccess_FW = true;
                        break;
                    }
                }
                // Checks every 500 ms; if 20 seconds pass without a match, IsFWUpdateSuccess_FW
                // stays false.
                Thread.Sleep(500);
            }
        }

        private void UpdateTask_4490(object sender, DoWorkEventArgs e)
        {
            bool ret = true;

            if (!IsPassed_CheckBinfile)
            {
                return;
            }
            if (!device_4490.IsConnected_4490)
            {
                return;
            }

            Thread.Sleep(1000);
            ret &= device_4490.UpdateFile(Binfile_Path_P13, "conprog.bin");
            Thread.Sleep(1000);

            DateTimeOffset start = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(20));
            while (DateTimeOffset.UtcNow < start)
            {
                if (device_4490.IsConnected_4490)
                {
                    uint TotalLengthB, FWCheck, TotalBlock, Version;
                    ret = device_4490.GetDeviceInfo(out TotalLengthB, out FWCheck, out TotalBlock, out Version);
                    if (TotalLengthB.ToString("X") == Binfile_Version_P13)
                    {
                        IsFWUpdateSuccess_FW = true;
                        break;
                    }
                }
                Thread.Sleep(500);
            }
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Runs on the UI thread after UpdateTask_FW ends. The button is re-enabled only after a
        /// failure, so a successful update cannot be repeated without restarting the tool.
        /// </summary>
        private void FWUpdateCompletedEventHanlder_FW(object sender, EventArgs e)
        {
            ProgressBar_Count = 100;

            Dispatcher.BeginInvoke(new Action(() =>
            {       
                TextBlock_CurrentVerFW.Text = "FW:\t" + Current_Version_P13;
            }));

            if (IsFWUpdateSuccess_FW)
            {
                log.Log_Write("// FW update UI - Completed.");
                MessageBox.Show("Completed!\n", AppName);
            }
            else
            {
                log.Log_Write("// FW update UI - Update Fail.");
                MessageBox.Show("Update Fail.\n", AppName);
            }
           
            if (!IsFWUpdateSuccess_FW)
            {
                Button_UpdateFW.IsEnabled = true;
            }
        }
        #endregion 


        #region Detect Work
        /// <summary>
        /// Polls once per second whether the opened handle still reports the expected vendor and
        /// product IDs. Any failure or mismatch marks the device disconnected, closes its handles
        /// and retries Init, and a successful Init runs the connect path again.
        /// </summary>
        private void DetectTask(object sender, DoWorkEventArgs e)
        {
            ushort vID = 0;
            ushort pID = 0;
            ushort ver = 0;
            
            // Get VID and PID from the supported list using model name
            ushort expectedVID = Class_P13_Coreliquid.VID;  // Default
            // The defaults apply when the config has no model name or the model is not in
            // Dictionary_SupportVidPid.
            ushort expectedPID = Class_P13_Coreliquid.PID;  // Default
            
            if (!string.IsNullOrEmpty(IniModelName) && 
                Class_P13_Coreliquid.Dictionary_SupportVidPid.ContainsKey(IniModelName))
            {
                var vidpid = Class_P13_Coreliquid.Dictionary_SupportVidPid[IniModelName];
                expectedVID = vidpid.VID;
                expectedPID = vidpid.PID;
            }
            
            while (IsDetectWorkerRun)
            {
                // A return value other than 1 counts as no device.
                if (!(HID_Basic.GetAttributes(device_P13.device, ref vID, ref pID, ref ver) == 0x01) || (vID != expectedVID) || (pID != expectedPID))
                {
                    P13ConnectChanged(false);
                    device_P13.CloseDevice();
                    if (device_P13.Init(0, IniModelName))
                    {
                        Thread.Sleep(10);
                        P13ConnectChanged(true);
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Does nothing if the worker is already running; removing the handler before adding it
        /// keeps DetectTask subscribed only once across restarts.
        /// </summary>
        private void StartFWUpdateWorkerDetect()
        {
            if (!FWUpdateWorker_Detect.IsBusy)
            {
                IsDetectWorkerRun = true;
                FWUpdateWorker_Detect.DoWork -= new DoWorkEventHandler(DetectTask);
                FWUpdateWorker_Detect.DoWork += new DoWorkEventHandler(DetectTask);
                FWUpdateWorker_Detect.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only clears the flag; the loop ends at its next check, and this call does not wait for
        /// it.
        /// </summary>
        private void StopFWUpdateWorkerDetect()
        {
            IsDetectWorkerRun = false;
        }
        #endregion


        private void KillExe()
        {
        }

        #endregion
    }

}
