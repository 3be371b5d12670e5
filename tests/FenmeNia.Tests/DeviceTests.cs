using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenmeNia.Tests
{
    /// <summary>
    /// Runs against the stand-in device (libEldeVel.so) and devcon beside the assemblies; they and
    /// the environment that sets them up are shared, so these tests run one at a time, and each
    /// closes the device it opened, which drops the replies that the stand-in still holds.
    /// </summary>
    [CollectionDefinition(nameof(DeviceTests), DisableParallelization = true)]
    [Collection(nameof(DeviceTests))]
    public class DeviceTests : IDisposable
    {
        private readonly Class_P13_Coreliquid device = new Class_P13_Coreliquid();

        /// <summary>
        /// EldeVel.HID_Basic gives each device call 100 ms on a pool thread. Under the test host all
        /// of Mono's pool threads are busy, and it adds one only after about a second, so one task
        /// is run here first to have it add the threads that the calls then find idle.
        /// </summary>
        static DeviceTests()
        {
            ThreadPool.SetMinThreads(8, 8);
            Task.Run(() => { }).Wait(5000);
        }

        public void Dispose()
        {
            device.CloseDevice();
            foreach (string name in new[] { "ELDEVEL_PRODUCT", "ELDEVEL_FIRMWARE", "ELDEVEL_DELAY_MS", "DEVCON_DEVICES" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public void Init_OpensTheConfiguredModel_AndConnReadsItsFirmware()
        {
            Environment.SetEnvironmentVariable("ELDEVEL_FIRMWARE", "PELRAVEL_P13_v12");

            Assert.True(device.Init(0, "P13"));
            Assert.True(device.Thread_ReadInput.IsBackground);
            Assert.True(device.Get_Conn(out Class_P13_Coreliquid.P13ResponsePacket packet));

            Assert.Equal(200, packet.Header.httpStatusCode);
            var conn = Assert.IsType<Class_P13_Coreliquid.ConnResponse>(packet.body);
            Assert.Equal("PELRAVEL_P13_v12", conn.Version.Firmware);
        }

        [Fact]
        public void Init_RefusesADeviceWhoseProductIsNotTheConfiguredModel()
        {
            Environment.SetEnvironmentVariable("ELDEVEL_PRODUCT", "E15");

            Assert.False(device.Init(0, "P13"));
            Assert.Equal(IntPtr.Zero, (IntPtr)device.device);
        }

        /// <summary>
        /// Opening a handle takes longer than the 100 ms that a device call is first given, the
        /// device answers the whole file only after the background reader has found nothing, and
        /// the node name is not ASCII, so its bytes outnumber its characters.
        /// </summary>
        [Fact]
        public void UpdateFile_OnASlowDevice_SendsTheWholeFileUnderItsName()
        {
            Environment.SetEnvironmentVariable("ELDEVEL_DELAY_MS", "300");
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[2500]);
            try
            {
                Assert.True(device.Init(0, "P13"));
                Assert.True(device.UpdateFile(file, "風扇_v12.img", "upg"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ForceUpgrade_IsAccepted()
        {
            Assert.True(device.Init(0, "P13"));

            Assert.True(device.Set_ForceUpgrade(out Class_P13_Coreliquid.P13ResponsePacket packet));
            Assert.Equal(200, packet.Header.httpStatusCode);
        }

        [Fact]
        public void GetConnectedDeviceCount_CountsTheMatchingDevices()
        {
            Environment.SetEnvironmentVariable("DEVCON_DEVICES", @"USB\VID_33C3&PID_6677\1|USB\VID_33C3&PID_0E02\2|USB\vid_33c3&pid_6677\3");
            Assert.Equal(2, Class_P13_Coreliquid.GetConnectedDeviceCount("VID_33C3&PID_6677"));

            Environment.SetEnvironmentVariable("DEVCON_DEVICES", @"USB\VID_33C3&PID_0E02\2");
            Assert.Equal(0, Class_P13_Coreliquid.GetConnectedDeviceCount("VID_33C3&PID_6677"));
        }

        [Fact]
        public void ResponseParse_ReadsStatusAckAndBody_AndNeedsTheBlankLine()
        {
            var packet = Class_P13_Coreliquid.P13ResponsePacket.Parse<Class_P13_Coreliquid.TransportResponse>(
                "1 200\r\nAckNumber=109\r\nContentType=json\r\nContentLength=17\r\n\r\n{\"state\":\"ready\"}\0\0");

            Assert.Equal(200, packet.Header.httpStatusCode);
            Assert.Equal(109, packet.Header.AckNumber);
            Assert.Equal("ready", ((Class_P13_Coreliquid.TransportResponse)packet.body).state);
            Assert.Throws<FormatException>(() =>
                Class_P13_Coreliquid.P13ResponsePacket.Parse<Class_P13_Coreliquid.TransportResponse>("1 200\r\nAckNumber=109\r\n{}"));
        }
    }
}
