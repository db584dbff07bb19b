/*
 * Holds the data for one device: its name, friendly name, hardware ID, interface string, class
 * GUID text, enabled state and setup data record. Only the setup data record has no public
 * property, so it can be set only through the second constructor or init.
 */
using static dradaVex.Native;

namespace dradaVex
{
    /// <summary>
    /// Each public property reads and writes its protected field, so values set through either
    /// constructor read back through the properties.
    /// </summary>
    public class DEVICE_INFO
    {
        /// <summary>
        /// Goes through init, so every string field starts as an empty string rather than null and
        /// the status starts as Unknown.
        /// </summary>
        public DEVICE_INFO() {
            /// 초기화
            init();
        }


        /// <summary>
        /// Does not call init, so the class GUID field stays null here until DeviceClassGUID is
        /// assigned.
        /// </summary>
        public DEVICE_INFO(string _sDeviceName, string _sDeviceFriendlyName, string _sHardwareId, string _sDeviceInterface, DeviceStatus _eStatus, SP_DEVINFO_DATA _aDevdata)
        {
            sDeviceName = _sDeviceName;
            sDeviceFriendlyName = _sDeviceFriendlyName;
            sHardwareId = _sHardwareId;
            sDeviceInterface = _sDeviceInterface;
            eStatus = _eStatus;
            aDevdata = _aDevdata;
        }

        /// <summary>
        /// DEVICE_INFO 구조체 정보 초기화
        /// </summary>
        public void init()
        {
            sDeviceName = "";
            sDeviceFriendlyName = "";
            sHardwareId = "";
            sDeviceInterface = "";
            sDeviceClassGUID = "";
            eStatus = DeviceStatus.Unknown;
            // A new SP_DEVINFO_DATA is all zeros, including cbSize; a setup API call that needs
            // that size field set would have to set it first.
            aDevdata = new SP_DEVINFO_DATA();
        }

        public string DeviceName { get => sDeviceName; set => sDeviceName = value; }

        protected string sDeviceName;
        protected string sDeviceFriendlyName;
        protected string sHardwareId;
        protected string sDeviceInterface;
        protected string sDeviceClassGUID;
        protected DeviceStatus eStatus;
        protected SP_DEVINFO_DATA aDevdata;

        public string DeviceClassGUID { get => sDeviceClassGUID; set => sDeviceClassGUID = value; }

        public DeviceStatus Status { get => eStatus; set => eStatus = value; }

        public string DeviceFriendlyName { get => sDeviceFriendlyName; set => sDeviceFriendlyName = value; }

        public string HardwareId { get => sHardwareId; set => sHardwareId = value; }

        public string DeviceInterface { get => sDeviceInterface; set => sDeviceInterface = value; }
    }
}
