/*
 * Tests drive the real Form1 and DeviceControl against a per-test temp folder that holds a
 * tab-separated device list and an event log, with config.ini written beside the test binary where
 * Utils.ReadConfig looks for it. Each test calls Setup first to write the config and the device
 * list, then shows a form or calls SetDeviceControlPolicy directly. It then checks each device's
 * status word and the logged messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace dradaVex.Tests
{
    public class DeviceControlTests : IDisposable
    {
        private const string MODEM = "{4d36e96d-e325-11ce-bfc1-08002be10318}";
        private const string NET = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string PORTS = "{4d36e978-e325-11ce-bfc1-08002be10318}";
        private const string IRDA = "{6bdd1fc5-810f-11d0-bec7-08002be2092f}";
        private const string IEEE1394 = "{6bdd1fc1-810f-11d0-bec7-08002be2092f}";
        private const string PCMCIA = "{4d36e977-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// A device can be disabled only while DN_DISABLEABLE is set, so ENABLED and DISABLED
        /// differ only by DN_STARTED.
        /// </summary>
        private const int ENABLED = Native.DN_STARTED | Native.DN_DISABLEABLE;
        private const int DISABLED = Native.DN_DISABLEABLE;

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private string DeviceFile => Path.Combine(m_folder, "devices.txt");

        public DeviceControlTests()
        {
            Directory.CreateDirectory(m_folder);
            // The tests write the device list to this path and read statuses back from it, so each
            // test sees only its own devices.
            Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", DeviceFile);
            // Sends Mono's event log to the temp folder, so Log() returns only this test's entries
            // and Dispose removes them.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(m_folder, "log"));
        }

        public void Dispose()
        {
            // Deletes the device file and log recursively. config.ini stays in the base directory
            // until the next Setup overwrites it.
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// 설정 파일과 장치 파일(장치마다 클래스, 친숙한 이름, 하드웨어 ID, 상태)을 작성
        /// </summary>
        private void Setup(string config, params (string guid, string name, string id, int status)[] devices)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"), config);
            AddDevices(devices);
        }

        private void AddDevices(params (string guid, string name, string id, int status)[] devices)
        {
            // Each line is class GUID, the literal "Device", friendly name, hardware ID and hex
            // status; for example, ENABLED for "com" ends in "0x" plus the hex of
            // DN_STARTED|DN_DISABLEABLE.
            File.AppendAllLines(DeviceFile, devices.Select(d => $"{d.guid}\tDevice\t{d.name}\t{d.id}\t0x{d.status:X}"));
        }

        private int Status(string id)
        {
            // Single throws if the ID is missing or appears twice, so each test must use unique
            // hardware IDs.
            return Convert.ToInt32(File.ReadLines(DeviceFile).Single(l => l.Split('\t')[3] == id).Split('\t')[4], 16);
        }

        private string[] Log()
        {
            // With no entries ever written the Application log may not exist, which counts as an
            // empty log.
            if (!EventLog.Exists("Application"))
            {
                return new string[0];
            }

            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        private static void DeviceChange(Form1 form, int wParam)
        {
            Message m = Message.Create(form.Handle, Native.WM_DEVICECHANGE, (IntPtr)wParam, IntPtr.Zero);
            // WndProc is protected, so it is called through reflection with a built message
            // instead of a real broadcast.
            typeof(Form1).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { m });
        }

        [Fact]
        public void MainReturnsWhileAnotherCopyHoldsTheMutex()
        {
            // Holds a mutex named after the current process and checks that the entry point still
            // returns within ten seconds, leaving no open form.
            using (new Mutex(true, Process.GetCurrentProcess().ProcessName))
            {
                Thread main = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
                // WinForms needs a single-threaded apartment.
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                Assert.True(main.Join(10000));
            }
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void LoadedFormAppliesThePolicy()
        {
            Setup("Modem=1\nCOMPort=1\nInfrared=0\n",
                  (MODEM, "802.11 Wireless Modem", "modem", ENABLED),
                  (NET, "802.11n Wireless Adapter", "wlan", ENABLED),
                  (PORTS, "Communications Port (COM1)", "com", ENABLED),
                  (IRDA, "IrDA Adapter", "irda", DISABLED),
                  (PORTS, "Printer Port (LPT1)", "lpt", ENABLED),
                  (NET, "Gigabit Ethernet", "ethernet", ENABLED),
                  (MODEM, "56K Data Fax Modem", "dialup", ENABLED));

            using (Form1 form = new Form1())
            {
                form.Show();
                // A nonzero handle shows that Form1_Load ran and device notification registration
                // succeeded.
                Assert.NotEqual(IntPtr.Zero, typeof(Form1).GetField("m_hDeviceNotify", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
            }

            // Under Modem=1 both wireless-named devices are disabled, though one sits in the
            // network class, while the 56K modem stays enabled; COMPort=1 disables COM1 but not
            // LPT1.
            Assert.Equal(DISABLED, Status("modem"));
            Assert.Equal(DISABLED, Status("wlan"));
            Assert.Equal(DISABLED, Status("com"));
            Assert.Equal(ENABLED, Status("irda"));
            Assert.Equal(ENABLED, Status("lpt"));
            Assert.Equal(ENABLED, Status("ethernet"));
            Assert.Equal(ENABLED, Status("dialup"));
            // Four entries in order: two modem blocks (modem, wlan), the COM block, and the allow
            // that re-enabled the IrDA adapter under Infrared=0.
            Assert.Equal(new[] { "B4001관리자 - 모뎀 장치 차단 정책", "B4001관리자 - 모뎀 장치 차단 정책", "B4001관리자 - COM 포트 차단 정책", "B4001관리자 - 적외선 허용 정책" }, Log());
        }

        [Fact]
        public void DeviceChangeAppliesThePolicyToANewDevice()
        {
            Setup("COMPort=1\n", (PORTS, "Printer Port (LPT1)", "lpt", ENABLED));
            using (Form1 form = new Form1())
            {
                form.Show();
                AddDevices((PORTS, "Communications Port (COM2)", "com", ENABLED));

                // The arrival message is ignored because WndProc reacts only to
                // DBT_DEVNODES_CHANGED, so the new COM port stays enabled.
                DeviceChange(form, 0x8000); // DBT_DEVICEARRIVAL
                Assert.Equal(ENABLED, Status("com"));

                DeviceChange(form, Native.DBT_DEVNODES_CHANGED);
                Assert.Equal(DISABLED, Status("com"));
            }
            // One entry only: LPT1 is not affected by COMPort=1.
            Assert.Equal(new[] { "B4001관리자 - COM 포트 차단 정책" }, Log());
        }

        [Fact]
        public void DeviceAlreadyInItsPolicyStateIsLeftAlone()
        {
            Setup("Modem=1\nInfrared=0\n", (MODEM, "802.11 Wireless Modem", "modem", DISABLED), (IRDA, "IrDA Adapter", "irda", ENABLED));

            Assert.True(new DeviceControl().SetDeviceControlPolicy());

            Assert.Equal(DISABLED, Status("modem"));
            Assert.Equal(ENABLED, Status("irda"));
            // Nothing changed, so nothing is logged, and the call still reports success.
            Assert.Empty(Log());
        }

        [Fact]
        public void PolicyOtherThanBlockOrAllowChangesNothing()
        {
            Setup("Modem=2\n", (MODEM, "802.11 Wireless Modem", "modem", ENABLED), (PORTS, "Communications Port (COM1)", "com", ENABLED));

            Assert.True(new DeviceControl().SetDeviceControlPolicy());

            Assert.Equal(ENABLED, Status("modem"));
            // "2" is neither block nor allow, and COM has no key at all (read as ""), so both stay
            // enabled.
            Assert.Equal(ENABLED, Status("com"));
        }

        [Fact]
        public void Ieee1394AndPcmciaFollowTheirOwnKeys()
        {
            Setup("Modem=0\nIEEE1394=1\nPCMCIA=0\nCOMPort=0\nInfrared=1\n", (IEEE1394, "1394 Host Controller", "1394", ENABLED), (PCMCIA, "PCMCIA Controller", "pcmcia", DISABLED));

            Assert.True(new DeviceControl().SetDeviceControlPolicy());

            Assert.Equal(DISABLED, Status("1394"));
            Assert.Equal(ENABLED, Status("pcmcia"));
            // Modem, COMPort and Infrared keys match no device here, so only the 1394 and PCMCIA
            // actions are logged.
            Assert.Equal(new[] { "B4001관리자 - IEEE 1394 차단 정책", "B4001관리자 - PCMCIA 허용 정책" }, Log());
        }

        [Fact]
        public void DeviceThatRefusesToBeDisabledStaysEnabled()
        {
            Setup("COMPort=1\n", (PORTS, "Communications Port (COM1)", "com", Native.DN_STARTED));

            Assert.True(new DeviceControl().SetDeviceControlPolicy());

            // Without DN_DISABLEABLE the port keeps its status and no block is logged, yet the
            // policy call returns true.
            Assert.Equal(Native.DN_STARTED, Status("com"));
            Assert.Empty(Log());
        }

        [Fact]
        public void DeviceInfoPropertiesReadTheValuesItWasBuiltWith()
        {
            DEVICE_INFO info = new DEVICE_INFO("COM1", "Communications Port (COM1)", "com", "port", DeviceStatus.Disabled, new Native.SP_DEVINFO_DATA());

            Assert.Equal(new object[] { "COM1", "Communications Port (COM1)", "com", "port", DeviceStatus.Disabled }, new object[] { info.DeviceName, info.DeviceFriendlyName, info.HardwareId, info.DeviceInterface, info.Status });
            // A default DEVICE_INFO gives an empty string, not null, for its class GUID.
            Assert.Equal("", new DEVICE_INFO().DeviceClassGUID);
        }

        [Fact]
        public void PolicyFailsWhenTheDeviceListCannotBeOpened()
        {
            Setup("Modem=1\n");
            // With the device list gone the enumeration cannot open, and SetDeviceControlPolicy
            // returns false.
            File.Delete(DeviceFile);

            Assert.False(new DeviceControl().SetDeviceControlPolicy());
        }
    }
}
