/*
 * Drives a USB HID display panel. A one-second timer checks the open handle, reopens the first
 * supported VID/PID when the handle is lost, reads firmware info to set rescue mode, and sets the
 * controllable flag ten seconds later. Every command goes through HMI_SetInfo, which builds a
 * 'k''Z' header, a command byte and a little-endian length into a 63-byte block that
 * WriteOutputReport sends as report 1; replies come back through ReadInputReport and HMI_GetInfo,
 * which check the same header. Files are sent as a node announcement, a start command, 1023-byte
 * chunks and an end command. Timer_ReConnect_Start must run before any connection so the
 * controllable timer exists.
 */
using Microsoft.Win32;
using StaticClass;
using EldeVel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FenmeNia
{
    class Class_Dashboard_4490
    {
        #region Vars.

        /// <summary>
        /// Opened with the file name log.txt; nothing else in this class writes to it.
        /// </summary>
        LogWriter logWriter = new LogWriter("log.txt");

        /* 裝置控制碼 */
        private IntPtr device = IntPtr.Zero;
		/// <summary>
		/// Holds 0xFF, which is outside the enum_Modes range, until the first SetDisplayMode call
		/// stores the mode byte it sent.
		/// </summary>
		private byte CurrentDisplayMode = 0xFF;
		/// <summary>
		/// Lets UpdateFile run one upload at a time, so the announce, data and end steps of two
		/// uploads never interleave on the device.
		/// </summary>
		private object Lock_UpdateFile = new object();

        /* CMD */
        enum CMD
        {
            /// <summary>
            /// Each reply code is its request code plus one, for example GET_DEV_INFO 0x14 and
            /// GET_DEV_INFO_R 0x15; HMI_GetInfo callers compare the returned byte against the _R
            /// value.
            /// </summary>
            GET_DEV_ID = 0x10,         GET_DEV_ID_R = 0x11,
		    GET_DEV_INFO = 0x14,       GET_DEV_INFO_R = 0x15,
		    GET_DISPLAY_MODE = 0x52,   GET_DISPLAY_MODE_R = 0x53,
		    SET_DEV_TIME = 0x16,
		    SET_LCM_DIR = 0x1A,
		    SET_LCM_RESET = 0x1C,
		    SEND_HOST_TIME = 0x36,
		    SET_DISPLAY_MODE = 0x50,
		    SEND_FILE_NODE = 0x20,     SEND_FILE_NODE_R = 0x21,
		    HMI_SEND_FILE_DATA_START = 0x22, HMI_SEND_FILE_DATA_END = 0x26,
		    SAVE_FILE_NODE = 0x28,
		    DEL_FILE_NODE = 0x2A,
		    SEND_HOST_CPU_INFO = 0x30,
		    SEND_HOST_FAN_SPEED = 0x32,
		    SEND_HOST_FPS = 0x34,
		    SEND_HOST_WEATHER = 0x38,
		    SEND_HOST_MSG = 0x3A,
		    SEND_HOST_GPU_INFO = 0x3C,
		    SET_LCM_BACKLIGHT = 0x18, 
		    PLAY_MEDIA_NODE = 0x40,
		    STOP_MEDIA_NODE = 0x42,
		    PAUSE_MEDIA_NODE = 0x44,
	    }
	    /// <summary>
	    /// These values go into the 4-byte length field of the frame header and are checked against
	    /// reply lengths; they do not size the parameter arrays, which callers allocate themselves.
	    /// </summary>
	    enum CMD_LENGTH
	    {
		    GET_DEV_ID_LENGTH = 4,        GET_DEV_ID_R_LENGTH = 4,
		    GET_DEV_INFO_LENGTH = 4,      GET_DEV_INFO_R_LENGTH = 16,
		    GET_DISPLAY_MODE_LENGTH = 1,  GET_DISPLAY_MODE_R_LENGTH = 19,
		    SET_DEV_TIME_LENGTH = 4,
		    SET_LCM_DIR_LENGTH = 4,
		    SET_LCM_RESET_LENGTH = 4,
		    SEND_HOST_TIME_LENGTH = 12,
		    SET_DISPLAY_MODE_LENGTH = 19,
		    SEND_HOST_CPU_INFO_LENGTH = 32,
		    SEND_HOST_FAN_SPEED_LENGTH = 4,
		    SEND_HOST_FPS_LENGTH = 4,
		    SEND_HOST_WEATHER_LENGTH = 50,
		    SEND_HOST_MSG_LENGTH = 55,
		    SEND_HOST_GPU_INFO_LENGTH = 32,
		    SEND_FILE_NODE_LENGTH = 35,   SEND_FILE_NODE_R_LENGTH = 4,
		    SAVE_FILE_NODE_LENGTH = 32,
		    DEL_FILE_NODE_LENGTH = 32,
		    SET_LCM_BACKLIGHT_LENGTH = 4,
		    PLAY_MEDIA_NODE_LENGTH = 42,
		    STOP_MEDIA_NODE_LENGTH = 32,
		    PAUSE_MEDIA_NODE_LENGTH = 32,
	    }

        /// <summary>
        ///  Modes
        /// </summary>
        internal enum enum_Modes
        {
            /// <summary>
            /// The numeric value is sent as the mode byte in SetDisplayMode, parameter[0], so the
            /// values must match what the panel expects.
            /// </summary>
            HWmonitor   = 0,
            Image       = 1,
            Banner      = 2,
            FactoryColorTest = 3,
            FactoryLogoTest = 4,
            Clock       = 5,
            Weather     = 6,
            HWmonitor2  = 7,
            MainMenu    = 8,
            MainMenu2   = 9,
            Shortcut    = 10,
            Nahimic     = 11,
            Volume      = 12,
            UserScenario = 13,
            Music       = 14,
            FreeUpMemory = 15,
            CountdownTimer = 16,
            MysticLight = 17,
            GamingMode  = 18,
            OSDControl  = 19,
            S3          = 20,
            S4          = 21,
            S5          = 22,
            Restart     = 23,
            Loading     = 24,
            Dynamic     = 25,
            Power       = 26
        }

        /// <summary>
        /// Weather
        /// </summary>
        internal enum enum_Weathers
        {
            Sunny = 0,
            Cloud = 1,
            Rain = 2,
            Snow = 3,
        }

        /// <summary>
        /// Hour Format
        /// </summary>
        internal enum enum_HourFormat
        {
            Hour_12 = 0,
            Hour_24 = 1
        }

        #region Lock objects

        /// <summary>
        /// Public so that code writing image files can hold it; GetFileBuffer takes it while it
        /// reads a file, so a read never overlaps a write made under the same lock.
        /// </summary>
        public object Lock_DynamicPng = new object();
        /// <summary>
        /// Guards the shared report buffers and every HID_Basic call on the handle. Monitor locks
        /// are reentrant, so HMI_SetInfo can take it and then call WriteOutputReport, which takes
        /// it again.
        /// </summary>
        private object Lock_HID = new object();

        #endregion Lock objects

        /// <summary>
        /// Builds the image folder next to the running assembly from the connected PID as four
        /// uppercase hex digits. For example, PID 26938 is 0x693A, which gives "...\Images_693A";
        /// before any connection the PID is 0 and the folder is "Images_0000".
        /// </summary>
        internal String ImagePath
        {
            get
            {
                var ProductID = ConnectedPid_Panel.ToString("X4");
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
                    + @"\Images_" 
                    + ProductID;
            }
            set { }
        }

        #region device EVENT

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check. The
        /// changed bool value is passed as the sender argument.
        /// </summary>
        internal event EventHandler Event_On4490ConnectChanged = delegate { };
        internal event EventHandler Event_On4490ControllableChanged = delegate { };
        internal event EventHandler Event_UpdateFile = delegate { };
        internal event EventHandler Event_OnTouchEvent = delegate { };

        #endregion device EVENT

        /* this pc device connected status */
        internal ushort ConnectedVid_Panel, ConnectedPid_Panel;

        /// <summary>
        /// Lists the three supported panels in the order that IsDeviceConnect and
        /// Timer_ReConnect_Task try them. All of them share USB_VID, and their PIDs are the same as
        /// in enum_SupportPID.
        /// </summary>
        public static readonly Dictionary<string, VIDPID>
            Dictionary_SupportVidPid = new Dictionary<string, VIDPID>()
            {
                { "4490_INTEL",     new VIDPID( USB_VID, USB_PID )},
                { "4490_AMD",       new VIDPID( USB_VID, 34015 )},
                { "4490_AMD21",     new VIDPID( USB_VID, 62778 )}
            };

        public class VIDPID
        {
            public ushort VID;
            public ushort PID;

            public VIDPID( ushort v , ushort p )
            {
                this.VID = v;
                this.PID = p;
            }
        }


        internal const ushort 
            USB_VID                         = 3504,
            USB_PID                         = 26938;

        /// <summary>
        /// Backing fields for the properties below. They are written directly only through those
        /// properties in the shown code, so change events always fire.
        /// </summary>
        internal bool _IsConnected_4490;
        internal bool _Controllable_4490;
        internal bool _IsRescueMode_4490;

        internal enum enum_SupportPID
        {
            PID_4490_INTEL      = 26938,
            PID_4490_AMD        = 34015,
            PID_4490_AMD21      = 62778,
        }

        int LastHwmMode = 0;

        /// <summary>
        /// media mode lock
        /// </summary>
        bool Is4490Busy = false;

        /* update sub menu flags */
        bool SendingFileNodeFlag = false;


        /// <summary>
        /// 單次Devlcon封包的長度
        /// </summary>
        const int HMI_PACKET_SIZE = 1024;

        /// <summary>
        /// Fields for the reconnect poll and for the one-shot timer that sets IsControllable_4490.
        /// Both are created in Timer_ReConnect_Start.
        /// </summary>
        System.Threading.TimerCallback callback;
        System.Threading.Timer Timer_ReConnect;

        System.Threading.TimerCallback callback_Controllable;
        System.Threading.Timer Timer_Controllable;


        System.Threading.Thread Thread_HeartBeat;
        bool HeartBeat_IsWorking = false;


        // output & input report length (hid desc)
        const int HidDataLength = 64;
        /// <summary>
        /// Each buffer has 64 bytes, the HID report length. Byte 0 carries the report ID, so 63
        /// bytes are left for a frame.
        /// </summary>
        byte[] OutputReportBuffer = new byte[HidDataLength], 
            InputReportBuffer = new byte[HidDataLength],
            InputReportBuffer_TouchPanel = new byte[HidDataLength];

        #endregion Vars.

        #region DEVICE STATUS CLASS PROPERTIES.

        /// <summary>
        /// Raises the connect event only when the value actually changes. Setting it to false also
        /// stops the controllable timer, so a pending ten-second timeout cannot mark a lost panel
        /// as controllable.
        /// </summary>
        internal bool IsConnected_4490
        {
            set
            {
                if (_IsConnected_4490 != value)
                {
                    _IsConnected_4490 = value;
                    Event_On4490ConnectChanged(value, null);
                }

                if (Timer_Controllable != null && value == false)
                    Timer_Controllable.Change(-1, -1);//off
            }
            get { return _IsConnected_4490; }
        }
        /// <summary>
        /// Unlike IsConnected_4490, this raises its event on every set, even when the value does
        /// not change.
        /// </summary>
        internal bool IsControllable_4490
        {
            set
            {
                _Controllable_4490 = value;
                Event_On4490ControllableChanged(value, null);
            }
            get { return _Controllable_4490; }
        }
        internal bool IsRescueMode_4490
        {
            set { _IsRescueMode_4490 = value; }
            get { return _IsRescueMode_4490; }
        }

        #endregion DEVICE STATUS PROPERTIES.

        #region Functions.

        /// <summary>
        /// check device connected status.
        /// </summary>
        /// <returns>
        /// True : is connected
        /// False : unconnected
        /// </returns>
        internal static bool IsDeviceConnect()
        {
            // ret keeps the result of the last probe. The loop stops at the first panel that
            // reports at least 1, so the return value is true when any supported VID/PID is
            // present.
            int ret = 0;
            foreach (VIDPID vid_pid in Dictionary_SupportVidPid.Values)
            {
                ret = HID_Basic.IsDeviceConnect(vid_pid.VID, vid_pid.PID, 0, 0);
                System.Threading.Thread.Sleep(1);
                if (ret >= 1) break;
            }
            return ret >= 1;
        }


        internal bool Init()
        {
            bool result = false;
            // Starts the one-second reconnect poll; the first connection attempt happens about one
            // second later on a thread-pool thread.
            Timer_ReConnect_Start();
            return result;
        }
        public bool CloseDevice()
        {
            // Subscribers are removed first, so the IsConnected_4490 and IsControllable_4490 sets
            // below raise no events to outside code during shutdown.
            Event_On4490ConnectChanged = delegate { };
            Event_On4490ControllableChanged = delegate { };
            Event_UpdateFile = delegate { };
            Event_OnTouchEvent = delegate { };

            // Stops the poll before the handle is closed, so the timer cannot reopen the device
            // right after it is released.
            Timer_ReConnect_Stop();
            IsConnected_4490 = false;
            IsControllable_4490 = false;
            int result = HID_Basic.CloseDevice(device);
            ConnectedVid_Panel = 0;
            ConnectedPid_Panel = 0;

            // The handle is cleared only when HID_Basic reports success (1); after a failed close,
            // device keeps its old value.
            if (result == 1)
            {
                device = IntPtr.Zero;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Sends GET_DEV_ID and reads one reply. If the reply code or length is wrong, it returns
        /// false and both outputs stay 0. A failed send still lets a matching reply fill the
        /// outputs, but the return value is then false.
        /// </summary>
        public bool GetDeviceID(out int id_Device, out int id_FlashVersion)
        {
            bool result = false;
            id_Device = 0;
            id_FlashVersion = 0;

            // Set Data
            byte[] parameter = new byte[4];

            result = HMI_SetInfo(
                (byte)CMD.GET_DEV_ID,
                (uint)CMD_LENGTH.GET_DEV_ID_LENGTH,
                parameter);

            // Get Data
            byte GET_cmd_code;
            uint GET_length;
            byte[] GET_parameter;
            result &= HMI_GetInfo(out GET_cmd_code, out GET_length, out GET_parameter);

            // Check the cmd of return
            if ((GET_cmd_code != (byte)CMD.GET_DEV_ID_R) || (GET_length != (uint)CMD_LENGTH.GET_DEV_ID_R_LENGTH))
            {
                return false;
            }

            byte[] byteArray_id_Device = new byte[4];
            byte[] byteArray_id_FlashVersion = new byte[4];

            // Both values are read from offset 0 as little-endian numbers: id_Device from the
            // first two bytes, id_FlashVersion from all four. For example, bytes 01 02 03 04 give
            // 0x0201 and 0x04030201.
            Array.Copy(GET_parameter, 0, byteArray_id_Device, 0, 2);
            Array.Copy(GET_parameter, 0, byteArray_id_FlashVersion, 0, 4);
            
            id_Device = BitConverter.ToInt32(byteArray_id_Device, 0);
            id_FlashVersion = BitConverter.ToInt32(byteArray_id_FlashVersion, 0);

            
            
            return result;
        }


        /// <summary>
        /// Asks for the version with a text command, then reads the answer through the GET_DEV_ID
        /// reply. This relies on GetDeviceID's second output holding the requested value after such
        /// a message.
        /// </summary>
        public bool GetFlashVersion(out int flashVer)
        {
            bool status = true;
            flashVer = 0;

            //string/lower case/no space/LF
            status &= SendHostMsg("55AAGETNANDFATVERSION5AA5");
            //ID/Firmware
            int id;
            status &= GetDeviceID(out id, out flashVer);

            return status;
        }


        /// <summary>
        /// Uses the same text-message-then-GET_DEV_ID pattern as GetFlashVersion. Any value that
        /// CultureInfo.GetCultureInfo rejects becomes 0, while the bool result reflects only the
        /// transfers.
        /// </summary>
        public bool GetLCID(out int lcid)
        {
            bool result = true;
            lcid = 0;

            //Get Factory code
            result &= SendHostMsg("55AAGETLCID5AA5");

            //Get data from FW
            int id;
            result &= GetDeviceID(out id, out lcid);

            //check culture
            try
            {
                System.Globalization.CultureInfo info = 
                    System.Globalization.CultureInfo.GetCultureInfo(lcid);;
            }
            catch
            {
                lcid = 0;
            }

            return result;
        }


        /// <summary>
        /// Drops SyncMode and passes everything else on to the five-output overload.
        /// </summary>
        public bool GetDeviceInfo( out uint fwVer, 
                                    out uint backLight, out uint lcmDir,
                                    out uint statusCode)
        {
            uint SyncMode;
            return GetDeviceInfo(out fwVer, out backLight, out lcmDir, out statusCode, out SyncMode);
        }

        public bool GetDeviceInfo(  out uint fwVer,
                                    out uint backLight, out uint lcmDir, 
                                    out uint statusCode, out uint SyncMode)
        {
            bool result = false;
            fwVer       = 0;
            backLight   = 0;
            lcmDir      = 0;
            statusCode  = 0;
            SyncMode    = 0;

            // No frame is sent while disconnected. The outputs are already zeroed, so callers see
            // zeros along with false.
            if (!IsConnected_4490) return false;

            // Set Data
            byte[] parameter = new byte[4];

            result = HMI_SetInfo(
                (byte)CMD.GET_DEV_INFO,
                (uint)CMD_LENGTH.GET_DEV_INFO_LENGTH,
                parameter);

            // Get Data
            byte GET_cmd_code;
            uint GET_length;
            byte[] GET_parameter;
            result &= HMI_GetInfo(out GET_cmd_code, out GET_length,
                                    out GET_parameter);

            // Check the cmd of return
            if (GET_cmd_code != (byte)CMD.GET_DEV_INFO_R ||
                GET_length != (uint)CMD_LENGTH.GET_DEV_INFO_R_LENGTH)
                return false;

            // Reads four little-endian uint32 values from payload bytes 0–15. For example, fwVer
            // bytes 01 02 00 00 give 513.
            fwVer       = (uint)(GET_parameter[0]       +
                        (GET_parameter[1] << 8)     +
                        (GET_parameter[2] << 16)    +
                        (GET_parameter[3] << 24));

            backLight   = (uint)(GET_parameter[4]       +
                        (GET_parameter[5] << 8)     +
                        (GET_parameter[6] << 16)    +
                        (GET_parameter[7] << 24));

            lcmDir      = (uint)(GET_parameter[8]       +
                        (GET_parameter[9] << 8)     +
                        (GET_parameter[10] << 16)   +
                        (GET_parameter[11] << 24));

            statusCode  = (uint)(GET_parameter[12]      +
                        (GET_parameter[13] << 8)    +
                        (GET_parameter[14] << 16)   +
                        (GET_parameter[15] << 24));

            // Byte 23 lies past the 16-byte declared reply length but inside the 56 payload bytes
            // that HMI_GetInfo copies, so it is read from the same report.
            SyncMode = GET_parameter[23];
            return result;
        }


        /// <summary>
        /// Performs the same exchange and decoding as the five-output overload, then packs the
        /// results into a deviceInfo. It also reads the touch test bytes 33 and 34 from the same
        /// reply; all other struct fields stay 0.
        /// </summary>
        public bool GetDeviceInfo(out deviceInfo info)
        {
            bool result = false;
            uint fwVer = 0;
            uint backLight = 0;
            uint lcmDir = 0;
            uint statusCode = 0;
            byte SyncMode = 0;
            info = new deviceInfo();

            if (!IsConnected_4490) return false;

            #region legacy win7 

            // Set Data
            byte[] parameter = new byte[4];

            result = HMI_SetInfo(
                (byte)CMD.GET_DEV_INFO,
                (uint)CMD_LENGTH.GET_DEV_INFO_LENGTH,
                parameter);

            // Get Data
            byte GET_cmd_code;
            uint GET_length;
            byte[] GET_parameter;
            result &= HMI_GetInfo(out GET_cmd_code, out GET_length,
                                    out GET_parameter);

            // Check the cmd of return
            if (GET_cmd_code != (byte)CMD.GET_DEV_INFO_R ||
                GET_length != (uint)CMD_LENGTH.GET_DEV_INFO_R_LENGTH)
                return false;



            fwVer       = (uint)(GET_parameter[0]       +
                        (GET_parameter[1] << 8)     +
                        (GET_parameter[2] << 16)    +
                        (GET_parameter[3] << 24));

            backLight   = (uint)(GET_parameter[4]       +
                        (GET_parameter[5] << 8)     +
                        (GET_parameter[6] << 16)    +
                        (GET_parameter[7] << 24));

            lcmDir      = (uint)(GET_parameter[8]       +
                        (GET_parameter[9] << 8)     +
                        (GET_parameter[10] << 16)   +
                        (GET_parameter[11] << 24));

            statusCode  = (uint)(GET_parameter[12]      +
                        (GET_parameter[13] << 8)    +
                        (GET_parameter[14] << 16)   +
                        (GET_parameter[15] << 24));

            SyncMode = GET_parameter[23];
            #endregion


            info.fwVer      = fwVer;
            info.backLight  = backLight;
            info.lcmDir     = lcmDir;
            info.statusCode = statusCode;
            info.SyncMode = SyncMode;

            info.TouchTestResult = GET_parameter[33];
            info.TouchCfgCompareResult = GET_parameter[34];


            return result;
        }

        public bool SetBackLight(int brightness)
        {
            // Only 0–100 is accepted. The value is sent as a little-endian int32, so 75 becomes
            // {0x4B, 0, 0, 0}.
            if(brightness < 0) return false;
            if (brightness > 100) return false;

            byte[] parameter = new byte[4];

            parameter[0] = (byte)(brightness & 0x000000FF);
            parameter[1] = (byte)((brightness >> 8) & 0x000000FF);
            parameter[2] = (byte)((brightness >> 16) & 0x000000FF);
            parameter[3] = (byte)((brightness >> 24) & 0x000000FF);

            return HMI_SetInfo((byte)CMD.SET_LCM_BACKLIGHT,
                                (uint)CMD_LENGTH.SET_LCM_BACKLIGHT_LENGTH,
                                parameter);
        }

        public bool SetLcmDir(int direction)
        {
            // Only the four right angles are allowed; any other value returns false before
            // anything is sent.
            switch (direction)
            {
                case 0:
                case 90:
                case 180:
                case 270:
                    {
                        break;
                    }
                default:
                    return false;
            }

            byte[] parameter = new byte[4];

            // Little-endian, so 270 (0x10E) becomes {0x0E, 0x01, 0x00, 0x00}.
            parameter[0] = (byte)(direction & 0x000000FF);
            parameter[1] = (byte)((direction >> 8) & 0x000000FF);
            parameter[2] = (byte)((direction >> 16) & 0x000000FF);
            parameter[3] = (byte)((direction >> 24) & 0x000000FF);


            return HMI_SetInfo( (byte)CMD.SET_LCM_DIR,
                                (uint)CMD_LENGTH.SET_LCM_DIR_LENGTH,
                                parameter);
        }


        public bool SaveSetting()
        {
            bool result = false;

            // These three bytes are the entire file body sent for the node named below.
            byte[] file_name_en = new byte[3] { 0x4D, 0x53, 0x49 };


            // Announces a 3-byte node and then streams the three bytes, using the same path as
            // UpdateFile but without its connection check or Lock_UpdateFile.
            result = HMI_SendFileNode(3, "HMI_FW_Setting.ini");
            result = result && HMI_StartSendData(file_name_en, 3);


            if (!result) return false;

            return result;
        }

        /// <summary>
        /// Same sequence as SaveSetting, with a different node name.
        /// </summary>
        public bool SaveMode()
        {
            bool result = false;

            byte[] file_name_en = new byte[3] { 0x4D, 0x53, 0x49 };


            result = HMI_SendFileNode(3, "HMI_FW_Mode.ini");
            result = result && HMI_StartSendData(file_name_en, 3);


            if (!result) return false;

            return result;
        }

		/// <summary>
		/// Sends a fixed text command with no reply read; the return value reflects only the write.
		/// </summary>
		public bool RescueMode()
		{
            //55 AA MRESCUE 5A A5 X27

            return SendHostMsg("55AAMRESCUE5AA5");
		}

        /// <summary>
        /// Just for legacy device
        /// </summary>
        /// <param name="enterRescueMode"></param>
        public void ResetN9H26(bool enterRescueMode = false)
        {
            // Opens a separate handle with its own PID and overlapped I/O, independent of the
            // device field and of Lock_HID, and closes it before returning.
            var devHandle = HID_Basic.openMyDevice_Overlapped(USB_VID, 118, 0, 0, 1);

            if (devHandle != IntPtr.Zero)
            {
                //reset command
                byte[] cmdPtr = new byte[64];
                // The command is a 64-byte block; byte 6 set to 1 is the only difference when
                // enterRescueMode is true. The read reuses the same array, so the command bytes
                // are overwritten by whatever comes back.
                cmdPtr[0] = 1; cmdPtr[1] = 230;
                if (enterRescueMode) cmdPtr[6] = 1;

                //as winAPI overlapped read/write
                HID_Basic.WriteDeviceOutput_Overlapped(devHandle, cmdPtr, (ushort)cmdPtr.Length);
                HID_Basic.ReadDeviceInput_Overlapped(devHandle, cmdPtr, (ushort)cmdPtr.Length);
                HID_Basic.CloseDevice(devHandle);
            }
        }


        internal bool SetSyncMode(int SyncMode)
        {
            //55 AA SETSYNCMODE X X 5A A5
            string command = "55AASETSYNCMODE##5AA5";
            // Formats the value as two digits, so 3 gives "55AASETSYNCMODE035AA5"; values of 100
            // or more give three digits and a longer message.
            command = command.Replace("##", SyncMode.ToString("D2"));

            return SendHostMsg(command);
        }

        /// <summary>
        /// Selects MainMenu with slideshow off and a list of one screen, index 1.
        /// </summary>
        internal bool SwitchMode_MainMenu()
        {
            //{ mode , slideShow, count, screen[0..15] }
            byte[] screen = new byte[1];
            byte slideShow = 0;
            screen[0] = 0x01;
            
            return SetDisplayMode((byte)enum_Modes.MainMenu, slideShow, 0x01, screen);
        }


        public bool SetModeStatus(int mode, int status)
        {
            //55 AA MODESTATUS X Y 5A A5
            bool result = true;
            string command = "55AAMODESTATUS##_@5AA5";
            // With mode 5 and status 1 the message becomes "55AAMODESTATUS05_15AA5". Replace("@")
            // swaps every '@', and the template holds exactly one.
            command = command.Replace("##", mode.ToString("D2"));
            command = command.Replace("@", status.ToString("D1"));

            result &= SendHostMsg(command);

            return result;
        }


        public bool SetScreenStatus(int mode, int screen, int status)
        {
            bool result = true;
            //55 AA SCREENSTATUS X X Y 5A A5//
            string command = "55AASCREENSTATUS$$_##_@@@5AA5";
            // With mode 2, screen 7 and status 100 the message becomes
            // "55AASCREENSTATUS02_07_1005AA5". The $$, ## and @@@ placeholders do not overlap, so
            // the order of the replacements does not matter.
            command                     = command.Replace("$$", mode.ToString("D2"));
            command                     = command.Replace("##", screen.ToString("D2"));
            command                     = command.Replace("@@@", status.ToString("D3"));

            result &= SendHostMsg(command);
            return result;
        }


        internal bool SetDisplayMode(byte mode, byte slideShow, byte count, byte[] screen)
        {
            // In rescue mode no mode change is sent and CurrentDisplayMode is left unchanged.
            if(IsRescueMode_4490) return false;

            // count must not exceed screen.Length, and it must also be 16 or less. Only 16 slots
            // follow the three header bytes in the 19-byte parameter, so a larger count makes
            // Array.Copy throw.
            if (screen.Length < count) return false;
            byte[] parameter = new byte[19];
            parameter[0] = mode;
            parameter[1] = slideShow;
            parameter[2] = count;

            Array.Copy(screen, 0, parameter, 3, count);

            bool result = HMI_SetInfo((byte)CMD.SET_DISPLAY_MODE,
                                    (uint)CMD_LENGTH.SET_DISPLAY_MODE_LENGTH,
                                    parameter);

            // This is recorded after the send, whatever the send returned.
            CurrentDisplayMode = mode;
            return result;
        }


        #region update Media

        /// <summary>
        /// 一次性的讀入要轉換的檔案
        /// </summary>
        /// <param name="fileName">來源端檔名</param>
        /// <param name="fileBuffer">回傳的Stream buffer</param>
        /// <param name="fileLength">buffer資料筆數</param>
        /// <returns></returns>
        private bool GetFileBuffer(string fileName, 
            out byte[] fileBuffer, out int fileLength)
        {
            // On any exception (missing file, sharing conflict, or a length too large for
            // Convert.ToInt32) it returns false with a one-byte empty buffer and length 0.
            bool result = true;
            fileLength  = 0;
            fileBuffer  = new byte[1];

            try
            {
                lock (Lock_DynamicPng)
                {
                    using (FileStream reader = File.Open(fileName, 
                        FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (BinaryReader br = new BinaryReader(reader))
                    {
                        fileLength      = Convert.ToInt32(reader.Length);
                        fileBuffer      = br.ReadBytes(Convert.ToInt32(reader.Length));
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// send file to 4490, 1024bytes per time.
        /// 此Function為介於Device4490與COS之間的濾片。
        /// </summary>
        /// <param name="fileName">PC端的路徑</param>
        /// <param name="NodeName">檔名(Device規格)</param>
        /// <returns></returns>
        internal bool UpdateFile(string fileName, string NodeName)
        {
            // Returns false without taking the upload lock when no panel is connected.
            if (!IsConnected_4490) return false;

            lock (Lock_UpdateFile)
            {
                // Is4490Busy is true only while an upload holds Lock_UpdateFile. A missing file
                // skips the transfer and returns false, but the flag is still cleared.
                this.Is4490Busy = true;
                bool result = false;

                if (File.Exists(fileName))
                {
                    byte[] fileBuffer;
                        int fileLength;

                    result = GetFileBuffer(fileName, out fileBuffer, out fileLength);
                    if (result)
                    {
                        // The node must be announced before the data is streamed;
                        // HMI_StartSendData then sends the start, chunk and end frames in order.
                        result = HMI_SendFileNode(fileLength, NodeName);
                        result = result && HMI_StartSendData(fileBuffer, (uint)fileLength);
                    }
                }

                this.Is4490Busy = false;
                return result;
            }
        }


        internal bool SaveFileNode(string NodeName)
        {
            // The name is ASCII and zero-padded into 32 bytes. A name of exactly 32 bytes fills
            // the buffer with no trailing zero, and a longer name is rejected without sending.
            var NodeNameBuffer = new byte[32];

            var NodeNameTemp = System.Text.Encoding.ASCII.GetBytes(NodeName);
            if (NodeNameTemp.Length > 32) return false;

            Array.Copy(NodeNameTemp, 0, NodeNameBuffer, 0, NodeNameTemp.Length);

            bool result = HMI_SetInfo( (byte)CMD.SAVE_FILE_NODE,
                                (uint)CMD_LENGTH.SAVE_FILE_NODE_LENGTH,
                                NodeNameBuffer);
            return result;
        }

        internal bool DeleteFileNode(string NodeName)
        {
            // Pads the name the same way SaveFileNode does, then sends DEL_FILE_NODE.
            var NodeNameBuffer = new byte[32];
            var NodeNameTemp = Encoding.ASCII.GetBytes(NodeName);
            if (NodeNameTemp.Length > 32) return false;

            Array.Copy(NodeNameTemp, 0, NodeNameBuffer, 0, NodeNameTemp.Length);

            bool result = HMI_SetInfo((byte)CMD.DEL_FILE_NODE,
                                    (uint)CMD_LENGTH.DEL_FILE_NODE_LENGTH,
                                    NodeNameBuffer);
            return result;
        }

        internal bool SendHostMsg(string message)
        {
            // The buffer always has 55 bytes, and messages of up to 46 ASCII bytes are
            // zero-padded. The declared length is 55 regardless of the text, and 55 is the most
            // that HMI_SetInfo accepts.
            byte[] messageBuffer = new byte[(int)CMD_LENGTH.SEND_HOST_MSG_LENGTH];
            var messageTemp = Encoding.ASCII.GetBytes(message);
            if (messageTemp.Length > 46) return false;

            Array.Copy(messageTemp, 0, messageBuffer, 0, messageTemp.Length);

            bool result = HMI_SetInfo((byte)CMD.SEND_HOST_MSG,
                                    (uint)CMD_LENGTH.SEND_HOST_MSG_LENGTH,
                                    messageBuffer);

            return result;
        }


        /// <summary>
        /// 將檔案傳入4490內容，但未給Action (cmd"32", ex.PNG)
        /// </summary>
        /// <param name="fileLength">30Mbytes</param>
        /// <param name="NodeName">1.PNG</param>
        /// <returns></returns>
        private bool HMI_SendFileNode(int fileLength, string NodeName)
        {
            // The name is limited to 32 bytes. The declared length is 4 plus the name length, so
            // "1.PNG" gives 9 even though all 55 parameter bytes are sent. The file length is
            // little-endian, so 70000 (0x11170) becomes {0x70, 0x11, 0x01, 0x00}.
            SendingFileNodeFlag = true;

            byte[] parameter = new byte[55];
            parameter[0] = (byte)(fileLength & 0x000000FF);
            parameter[1] = (byte)((fileLength >> 8) & 0x000000FF);
            parameter[2] = (byte)((fileLength >> 16) & 0x000000FF);
            parameter[3] = (byte)((fileLength >> 24) & 0x000000FF);


            var nodeNameByte = System.Text.Encoding.ASCII.GetBytes(NodeName);
            if (nodeNameByte.Length > 32) return false;

            Array.Copy(nodeNameByte, 0, parameter, 4, nodeNameByte.Length);

            return HMI_SetInfo((byte)CMD.SEND_FILE_NODE, 
                               (uint)(4 + nodeNameByte.Length), 
                                parameter);
        }

        /// <summary>
        /// send file buffer to 4490
        /// our transferring size limited 1024 bytes per time.
        /// </summary>
        /// <param name="lpBuffer">buffer from file</param>
        /// <param name="nNumberOfBytesToWrite">data length</param>
        /// <returns></returns>
        private bool HMI_StartSendData( byte[] lpBuffer, 
                                        uint nNumberOfBytesToWrite)
        {
            bool result = false;

            // The start frame declares the total byte count in its length field and carries a
            // zeroed 55-byte parameter. Its result seeds result, so a failed start makes the
            // method return false after the first chunk is written.
            byte[] parameter = new byte[(uint)CMD_LENGTH.SEND_HOST_MSG_LENGTH];
            byte[] Data = new byte[HMI_PACKET_SIZE];

            result = HMI_SetInfo((byte)CMD.HMI_SEND_FILE_DATA_START,
                                    (uint)nNumberOfBytesToWrite,
                                    parameter);

            SendingFileNodeFlag = false;

            int sendResult = 0;
            UInt64 Count = 0;



            //write (1KB-1Byte) per time
            while (Count < nNumberOfBytesToWrite)
            {
                // Each packet is a fresh 1024-byte block: byte 0 is report ID 2 and up to 1023
                // file bytes follow. The final short chunk is zero-padded to the full size.
                Array.Clear(Data, 0, Data.Length);


                int Length = (int)((long)nNumberOfBytesToWrite - (long)Count);
                if (Length > HMI_PACKET_SIZE - 1) Length = HMI_PACKET_SIZE - 1;


                Data[0] = 0x2;//hid_ReportID
                Array.Copy(lpBuffer, (int)Count, Data, 1, Length);
                Count += (uint)Length;

                // Chunks go through WriteDeviceOutput to the handle, not through the 64-byte
                // report path that HMI_SetInfo uses. The first write that does not return 1 stops
                // the transfer without sending the end frame.
                sendResult = WriteDeviceOutput(device, Data, (uint)Data.Length);
                result &= (sendResult == 1);


                if (!result)
                {
                    return false;
                }





                //output current loading progress
                int Percentage = Convert.ToInt32(((Count) * 100) / nNumberOfBytesToWrite);
                if (Percentage == 0) Percentage = 5;


                //Update progress bar
                Event_UpdateFile(Percentage, null);
            }

            // Sent only after every chunk succeeds; its own result is not included in the return
            // value. For an empty file the loop is skipped and only the start and end frames are
            // sent.
            HMI_EndSendData();
            return result;
        }


        /// <summary>
        /// drop device info
        /// </summary>
        /// <returns></returns>
        private bool HMI_EndSendData()
        {
            // Declares length 0 with a zeroed 55-byte parameter to close the transfer.
            byte[] parameter = new byte[55];

            return HMI_SetInfo((byte)CMD.HMI_SEND_FILE_DATA_END, 0, parameter);
        }

        #endregion
        /// <summary>
        /// Get Display Mode from 4490
        /// return 1~5 regular MODE.
        /// </summary>
        /// <param name="outMode">out mode</param>
        /// <param name="slideShow">out slide show</param>
        /// <param name="count">out count of mode</param>
        /// <param name="screen">out screens</param>
        /// <returns></returns>
        internal bool GetDisplayMode(byte seekMmode, 
            out byte outMode, out byte slideShow, 
            out byte count, out byte[] screen)
        {
            // The outputs start as zeros and a 16-byte screen array, so a mismatched reply returns
            // false with those defaults.
            bool result = true;
            outMode     = 0;
            slideShow   = 0;
            count       = 0;
            screen      = new byte[16];
            
            byte[] parameter = new byte[1];
            parameter[0] = seekMmode;

            result &= HMI_SetInfo((byte)CMD.GET_DISPLAY_MODE,
                                    (uint)CMD_LENGTH.GET_DISPLAY_MODE_LENGTH,
                                    parameter);
            /* get answer from device. */
            byte GET_cmd_code;
            uint GET_length;
            byte[] GET_parameter;
            result  &= HMI_GetInfo( out GET_cmd_code, 
                                    out GET_length, 
                                    out GET_parameter);

            //check the CMD of return
            if (GET_cmd_code != (byte)CMD.GET_DISPLAY_MODE_R ||
                GET_length != (uint)CMD_LENGTH.GET_DISPLAY_MODE_R_LENGTH)
                return false;

            // The reply layout is the same as the SetDisplayMode parameter: mode, slideshow and
            // count, then 16 screen bytes starting at byte 3.
            outMode     = GET_parameter[0];
            slideShow   = GET_parameter[1];
            count       = GET_parameter[2];
            Array.Copy(GET_parameter, 3, screen, 0, 16);

            return result;
        }


        /// <summary>
        /// HID Base Output Parser
        /// </summary>
        /// <param name="CMD_CODE"></param>
        /// <param name="DATA_LEN"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private bool HMI_SetInfo(byte CMD_CODE,
                                 uint DATA_LEN,
                                 byte[] parameter)
        {
            // The lock is held for this frame only. A following HMI_GetInfo takes it again
            // separately, so the lock alone does not keep a request and its reply together.
            lock (Lock_HID)
            {
                bool result = false;

                // The frame is 63 bytes so that, after WriteOutputReport adds report ID 1, it
                // fills exactly one 64-byte report. With an 8-byte header, parameter can be at
                // most 55 bytes.
                byte[] DataBuffer = new byte[65 - 2];

                // Set Parameter
                if ((parameter.Length + 8) > 63)
                    return false;

                // Header layout: 'k', 'Z', the command byte, a zero byte, then DATA_LEN as
                // little-endian in bytes 4–7. For example, DATA_LEN 35 becomes 23 00 00 00.
                DataBuffer[0] = (byte)'k';
                DataBuffer[1] = (byte)'Z';
                DataBuffer[2] = CMD_CODE;
                DataBuffer[3] = 0x00;
                DataBuffer[4] = (byte)(DATA_LEN & 0x000000FF);
                DataBuffer[5] = (byte)((DATA_LEN >> 8) & 0x000000FF);
                DataBuffer[6] = (byte)((DATA_LEN >> 16) & 0x000000FF);
                DataBuffer[7] = (byte)((DATA_LEN >> 24) & 0x000000FF);
                Array.Copy(parameter, 0, DataBuffer, 8, parameter.Length);

                int ResendCount = 0;

                // Tries to write up to 10 times and stops at the first success; nothing waits
                // between attempts.
                while (result == false && ResendCount++ < 10)
                    result = WriteOutputReport(DataBuffer, (uint)DataBuffer.Length);

                return result;
            }
        }

        /// <summary>
        ///  HID Base Input Parser
        /// </summary>
        /// <param name="CMD_CODE"></param>
        /// <param name="DATA_LEN"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private bool HMI_GetInfo(out byte CMD_CODE,
                                 out uint DATA_LEN,
                                 out byte[] parameter)
        {
            lock (Lock_HID)
            {
                bool result = false;
                CMD_CODE = 0;
                DATA_LEN = 0;
                // The output array is always 64 bytes. Only the 56 bytes after the header are
                // copied into it, so its last 8 bytes are always zero.
                parameter = new byte[HidDataLength];

                byte[] parameterTemp = new byte[HidDataLength];
                int ResendCount = 0;

                // 尋找 iGestrueChip 回報
                while (result == false && ResendCount++ < 10)
                    result = ReadInputReport(out parameterTemp);

                // Check iGestrueChip VID-PID 
                if (parameterTemp[0] != (byte)'k' || parameterTemp[1] != (byte)'Z')
                    return false;

                CMD_CODE = parameterTemp[2];
                // Little-endian, like the request header, so bytes 10 00 00 00 give 16.
                DATA_LEN = (uint)(parameterTemp[4] + (parameterTemp[5] << 8) +
                                    (parameterTemp[6] << 16) + (parameterTemp[7] << 24));
                Array.Copy(parameterTemp, 8, parameter, 0, parameter.Length - 8);

                return result;
            }
        }


        private bool WriteOutputReport(byte[] Data, uint length)
        {
            lock (Lock_HID)
            {
                // The shared buffer is cleared on each call, so bytes left over from a longer
                // earlier frame never follow a shorter one.
                Array.Clear(OutputReportBuffer, 0, HidDataLength);
                OutputReportBuffer[0] = 0X01;
                Array.Copy(Data, 0, OutputReportBuffer, 1, length);

                return HID_Basic.SetOutputReport(device, OutputReportBuffer,
                    (uint)OutputReportBuffer.Length) == 1;
            }
        }
        private bool ReadInputReport(out byte[] Data)
        {
            lock (Lock_HID)
            {
                Data = new byte[HidDataLength];
                // Byte 0 is set to report ID 1 before the read. The whole 64-byte buffer,
                // including byte 0, is then copied out for HMI_GetInfo to inspect.
                InputReportBuffer[0] = 1;

                bool result =
                    HID_Basic.GetInputReport(device, InputReportBuffer, HidDataLength)
                    == 1;

                Array.Copy(InputReportBuffer, 0, Data, 0, Data.Length);
                return result;
            }
        }

        private int ReadDeviceInput(IntPtr DevHandle, byte[] Data, ulong length)
        {
            lock (Lock_HID)
            {

                return HID_Basic.ReadDeviceInput(DevHandle, Data, length);
            }
        }
        /// <summary>
        /// Takes Lock_HID so bulk file chunks do not interleave with framed commands from other
        /// threads.
        /// </summary>
        private int WriteDeviceOutput(IntPtr DevHandle, byte[] Data, ulong length)
        {
            lock (Lock_HID)
            {

                return HID_Basic.WriteDeviceOutput(DevHandle, Data, length);
            }
        }


        /// <summary>
        /// Get Manufacturer, Product descriptor, Serial number
        /// </summary>
        /// <param name="Manufacturer"></param>
        /// <param name="Product"></param>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        public bool GetDescriptor(out string Manufacturer, out string Product, out string SerialNumber)
        {
            // Each string is decoded as UTF-16 from a 256-byte buffer with trailing NULs trimmed.
            // The buffer is cleared before each query so characters from a longer previous string
            // do not carry over. Only the serial number call decides the return value.
            int bufferLength = 256;
            byte[] buffer = new byte[bufferLength];
            Array.Clear(buffer, 0, bufferLength);

            // device descriptor string [Product]
            HID_Basic.GetProductString(device, buffer, (ulong)bufferLength);
            Product = System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');

            Array.Clear(buffer, 0, bufferLength);
            // device descriptor string [Manufacturer]
            HID_Basic.GetManufacturerString(device, buffer, (ulong)bufferLength);
            Manufacturer = System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');


            Array.Clear(buffer, 0, bufferLength);
            // device descriptor string [Serial Number]
            var result =
            HID_Basic.GetSerialNumberString(device, buffer, (ulong)bufferLength) == 1;
            SerialNumber = System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');


            return result;
        }


        public void Timer_ReConnect_Task(object obj)
        {
            ushort VendorId     = 0;
            ushort ProductId    = 0;
            ushort versionNumber = 0;

            //paired device is missed
            if (HID_Basic.GetAttributes(device, ref VendorId,
                    ref ProductId, ref versionNumber) != 1 ||
                VendorId != ConnectedVid_Panel || ProductId != ConnectedPid_Panel)
            {
                IsConnected_4490 = false;
                IsControllable_4490 = false;
                // The old handle is closed before reopening, and device is cleared even if the
                // close fails.
                if (device != IntPtr.Zero) HID_Basic.CloseDevice(device);
                device = IntPtr.Zero;

                /* retry connect with multiply pid */
                if (!IsDeviceConnect()) return;

                foreach(var vid_pid in Dictionary_SupportVidPid.Values)
                {
                    // Tries each supported VID/PID in dictionary order and keeps the first handle
                    // that opens; the loop breaks there.
                    device = HID_Basic.openMyDevice_Read(vid_pid.VID, 
                        vid_pid.PID, 0, 0, 1);

                    if (device != IntPtr.Zero)
                    {
                        //get device information
                        uint temp1, temp2, temp3, temp4;
                        // The info results are not kept here. The flash version read next decides
                        // rescue mode: CompareTo(...) < 1 means a version less than or equal to
                        // 22010100 sets rescue mode.
                        GetDeviceInfo(out temp1, out temp2, out temp3, out temp4);

                        //get flash version
                        int flashVer;
                        GetFlashVersion(out flashVer);
                        if (flashVer.CompareTo(22010100) < 1)
                            IsRescueMode_4490 = true;
                        else
                            IsRescueMode_4490 = false;

                        // The VID/PID are saved before the connect flag is raised, so ImagePath
                        // and the next attribute check see the new panel.
                        ConnectedVid_Panel = vid_pid.VID;
                        ConnectedPid_Panel = vid_pid.PID;

                        this.IsConnected_4490 = true;

                        // Arms the one-shot timer; Timer_Controllable_Task sets the controllable
                        // flag 10 seconds after connecting.
                        this.Timer_Controllable.Change(10000, -1);
                        break;// on break
                    }
                    else
                        System.Threading.Thread.Sleep(1);
                }
            }
        }

        public void Timer_ReConnect_Start()
        {
            // Earlier timers are disposed first, so calling this again never leaves two polls
            // running.
            if (Timer_ReConnect != null) Timer_ReConnect.Dispose();
            if (Timer_Controllable != null) Timer_Controllable.Dispose();

            // 1s
        
            callback = new System.Threading.TimerCallback(Timer_ReConnect_Task);
            // The first poll runs after 1000 ms and then every 1000 ms. The controllable timer is
            // created disarmed (-1) until a connection arms it.
            Timer_ReConnect = new System.Threading.Timer(callback, null, 1000, 1000);

            callback_Controllable = new System.Threading.TimerCallback(Timer_Controllable_Task);
            Timer_Controllable = new System.Threading.Timer(callback_Controllable, null, -1, -1);
        }
        public void Timer_ReConnect_Stop()
        {
            if (Timer_ReConnect != null)
            {
                // Disarms the timer before disposing it and clears the field. Timer_Controllable
                // is not touched here, but CloseDevice's IsConnected_4490 = false disarms it.
                Timer_ReConnect.Change(-1, -1);
                Timer_ReConnect.Dispose();
                Timer_ReConnect = null;
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// set flag 'controllable'
        /// 
        /// notice : to MODE_CHANGE
        /// </summary>
        /// <param name="obj"></param>
        public void Timer_Controllable_Task(object obj)
        {
            // Runs once per connection, when the 10-second one-shot timer fires.
            IsControllable_4490 = true;
        }


        public void HeartBeat_Start()
        {
	        // Stops any previous heartbeat thread first, so at most one of these threads exists.
	        HeartBeat_Stop();
            HeartBeat_IsWorking = true;
            this.Thread_HeartBeat = new System.Threading.Thread(this.HeartBeat_Task);
            this.Thread_HeartBeat.Start();
        }
        /// <summary>
        /// stops the heartbeat task
        /// </summary>
        public void HeartBeat_Stop()
        {
            HeartBeat_IsWorking = false;

	        if(this.Thread_HeartBeat != null) this.Thread_HeartBeat.Abort();
            System.Threading.Thread.Sleep(1);
        }


        private void HeartBeat_Task()
        {

            // Only sleeps in one-second steps until HeartBeat_IsWorking is cleared, so stopping
            // through the flag can take up to a second.
            while (HeartBeat_IsWorking)
            {
                System.Threading.Thread.Sleep(1000);
            }
       }
        #endregion Functions.
        /// <summary>
        /// Any exception from CRegistry is swallowed and reported as false.
        /// </summary>
        private bool SetKeyValue(string KeyPath, string KeyName, object KeyValue, RegistryValueKind Kind)
        {
            bool result = false;

            try
            {
                result = CRegistry.SetKeyValue(KeyPath, KeyName, KeyValue, Kind);
            }
            catch { }

            return result;
        }
        /// <summary>
        /// Returns "" when CRegistry throws.
        /// </summary>
        private string GetKeyValue(string KeyPath, string KeyName)
        {
            string result = "";

            try
            {
                result = CRegistry.GetKeyValue(KeyPath, KeyName);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// GetDeviceInfo(out deviceInfo) fills only fwVer, backLight, lcmDir, statusCode, SyncMode
        /// and the two touch test bytes; every other field keeps its default of 0.
        /// </summary>
        public struct deviceInfo
        {
            public ushort signature;

            public byte CMD_R;
            public byte status;
            public uint DATA_LEN;

            //parameter
            public uint fwVer;
            public uint backLight;
            public uint lcmDir;
            public uint statusCode;

            //extend feature
            public byte ARGB;
            public byte LED_color;
            public byte FANS_PORT;
            public byte Fan1_speed;
            public byte Fan2_speed;
            public byte Fan3_speed;
            public byte Fan4_speed;
            public byte SyncMode;
            public byte Temp_status;
            public byte SCREENSAVER_VIDEO;
            public byte SCREENSAVER_USERUPDATE;
            public byte SCREENSAVER_TURNOFF;
            public byte SCREENSAVER_TIME;
            public byte CLOCK_STYLE;
            public byte CLOCK_SYNC;
            public byte CurrentMode;
            public byte CurrentScreen;


            public byte TouchTestResult, TouchCfgCompareResult, TouchCfgProgramResult;
        }
    }
}
