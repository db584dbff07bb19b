using System;
using System.Runtime.InteropServices;
using System.Text;

namespace dradaVex
{
    /// <summary>
    /// 장치 관리자 UI 기능을 제어하기 위해서 장치 노드 API에 대한 정의
    /// </summary>
    public class Native
    {
        // 장치 정보 집합의 일부로 포함할 기기를 결정하는 필터
        public const int DIGCF_ALLCLASSES = 0x00000004;
        /// <summary>
        /// With DIGCF_PRESENT, devices installed but not currently attached are excluded from
        /// enumeration.
        /// </summary>
        public const int DIGCF_PRESENT = 0x00000002;
        public const int DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// SetupDiGetClassDevs signals failure with this value, compared after casting to IntPtr,
        /// not with a null handle.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;

        // Windows 레지스트리에서 장치에 대한 정보를 이해하는 데 사용
        // https://learn.microsoft.com/ko-kr/windows-hardware/drivers/install/overview-of-device-installer-in-usb-hid-minidriver
        public const int SPDRP_DEVICEDESC = 0; // DeviceDesc (R/W)  / 장치 이름
        public const int SPDRP_HARDWAREID = 1; // HardwareID (R/W)  / 하드웨어 식별자
        public const int SPDRP_FRIENDLYNAME = 12; // FriendlyName (R/W) / 장치 이름
        public const int SPDRP_UPPERFILTERS = 17; // UpperFilters (R/W) / UpperFilters
        public const int SPDRP_LOWERFILTERS = 18; // LowerFilters (R/W) / LowerFilters
        public const int SPDRP_CLASS = 7; // Class (R-O) tells you the class name （no space) of this object  / 장치 클래스 Ports/USB/Media Servise 등
        public const int SPDRP_CLASSGUID = 8; // ClassGUID (R/W) / HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\DeviceClasses 
        /// <summary>
        /// This is passed as the buffer size in the property reads and also as the StringBuilder
        /// capacity, so the two must stay equal.
        /// </summary>
        public const int MAX_DEV_LEN = 1000; // 장치 정보 버퍼 크기

        /// <summary>
        /// Add subscribing to device change event notifications
        /// </summary>
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const int DBT_DEVNODES_CHANGED = 7;
        public const int WM_DEVICECHANGE = 0x0219;



        /// <summary>
        /// DI_FUNCTION 코드
        /// </summary>
        /// 장치 속성(활성화/비활성화 등) 변경 요청
        public const int DIF_PROPERTYCHANGE = 0x12;

        /// <summary>
        /// DICS_*
        /// </summary>
        ///
        /// 하나 이상의 하드웨어 프로필별 변경이 뒤따름
        public const int DICS_FLAG_CONFIGGENERAL = 0x00000004;
        /// 모든 하드웨어 프로필에 변경을 적용합니다.
        public const int DICS_FLAG_GLOBAL = 0x00000001; // Make change in all hardware profiles
        /// 지정된 하드웨어 프로필에만 변경을 적용합니다.
        public const int DICS_FLAG_CONFIGSPECIFIC = 0x00000002; // Make change to a specific profile
        /// 기기의 드라이버를 시작합니다.
        public const int DICS_ENABLE = 0x00000001; // Enable the device , Start device with Driver Startup code
        /// 장치를 비활성화합니다.
        public const int DICS_DISABLE = 0x00000002; // Disable the device , Stop device with Driver Shutdown code

        /// <summary>
        /// 장치의 상태(활성화, 비활성화) 정보를 획득하기 위한 상수
        /// https://stackoverflow.com/questions/54716853/how-to-enable-a-disabled-device-through-c-sharp-windows-forms-application
        /// </summary>
        public const int DN_ROOT_ENUMERATED = 0x00000001; // Was enumerated by ROOT
        public const int DN_DRIVER_LOADED = 0x00000002;   // Has Register_Device_Driver
        public const int DN_ENUM_LOADED = 0x00000004;     // Has Register_Enumerator
        /// <summary>
        /// DeviceControl checks this bit to decide whether a device is enabled.
        /// </summary>
        public const int DN_STARTED = 0x00000008;         // Is currently configured
        public const int DN_MANUAL = 0x00000010;          // Manually installed
        public const int DN_NEED_TO_ENUM = 0x00000020;    // May need reenumeration
        public const int DN_NOT_FIRST_TIME = 0x00000040;  // Has received a config
        public const int DN_HARDWARE_ENUM = 0x00000080;   // Enum generates hardware ID
        public const int DN_LIAR = 0x00000100;            // Lied about can reconfig once
        public const int DN_HAS_MARK = 0x00000200;        // Not CM_Create_DevInst lately
        public const int DN_HAS_PROBLEM = 0x00000400;     // Need device installer
        public const int DN_FILTERED = 0x00000800;        // Is filtered
        public const int DN_MOVED = 0x00001000;           // Has been moved
        public const int DN_DISABLEABLE = 0x00002000;     // Can be disabled
        public const int DN_REMOVABLE = 0x00004000;       // Can be removed
        public const int DN_PRIVATE_PROBLEM = 0x00008000; // Has a private problem
        public const int DN_MF_PARENT = 0x00010000;       // Multi function parent
        public const int DN_MF_CHILD = 0x00020000;        // Multi function child
        public const int DN_WILL_BE_REMOVED = 0x00040000; // DevInst is being removed

        /// <summary>
        /// Configuration manager functions return CONFIGRET codes, where zero alone means success.
        /// </summary>
        public const int CR_SUCCESS = 0;
        public const uint ERROR_INVALID_DATA = 13;

        /// <summary>
        /// 장치 알림을 받기 위해 장치에 등록합니다.
        /// https://learn.microsoft.com/en-us/windows/win32/api/dbt/ns-dbt-dev_broadcast_deviceinterface_a
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// dbcc_size must be set to the marshalled size of this class before it is passed to
            /// RegisterDeviceNotification.
            /// </summary>
            public Int32 dbcc_size;       /* size of this structure */
            public Int32 dbcc_devicetype;    /* DBT_DEVTYP_DEVICEINTERFACE */
            public Int32 dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        /// <summary>
        /// 장치 작업(이벤트) 전에 장치 클래스에 대해 알림을 받음
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINSTALL_PARAMS
        {
            public int cbSize;
            public int Flags;
            public int FlagsEx;
            public IntPtr hwndParent;
            public IntPtr InstallMsgHandler;
            public IntPtr InstallMsgHandlerContext;
            public IntPtr FileQueue;
            public IntPtr ClassInstallReserved;
            public int Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DriverPath;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// The header must come first and its cbSize must be the header size, not the size of
            /// the whole structure.
            /// </summary>
            public SP_CLASSINSTALL_HEADER ClassInstallHeader = new SP_CLASSINSTALL_HEADER();
            public uint StateChange;    // DICS_ENABLE, DICS_DISABLE, DICS_PROPCHANGE, DICS_START, DICS_STOP
            public uint Scope;          // DICS_FLAG_GLOBAL, DICS_FLAG_CONFIGSPECIFIC, DICS_FLAG_CONFIGGENERAL
            public uint HwProfile;
        }

        /// <summary>
        /// SP_PROPCHANGE_PARAMS 구조의 ClassInstallHeader 에 있는 헤더 정보
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// 장치 알림을 서비스에 등록
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, DEV_BROADCAST_DEVICEINTERFACE NotificationFilter, UInt32 Flags);

        /// <summary>
        /// 장치 알림 등록 중지
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern uint UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// 장치 정보 세트에 대한 핸들을 반환
        /// https://learn.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdigetclassdevsa
        /// 원하는 Flags를 지정하여 장치 정보 셋을 열 수 있음
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, UInt32 iEnumerator, IntPtr hParent, UInt32 nFlags);

        /// <summary>
        /// 장치 정보 세트 삭제
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// 장치 정보 세트에서 열린 장치를 열거함
        /// https://stackoverflow.com/questions/54716853/how-to-enable-a-disabled-device-through-c-sharp-windows-forms-application
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr lpInfoSet, int dwIndex, ref SP_DEVINFO_DATA devInfoData);

        /// <summary>
        /// 장치 속성에 대한 속성 값을 구함
        /// https://stackoverflow.com/questions/54716853/how-to-enable-a-disabled-device-through-c-sharp-windows-forms-application
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, UInt32 Property, out UInt32 PropertyRegDataType, StringBuilder PropertyBuffer, UInt32 PropertyBufferSize, out UInt32 RequiredSize);

        /// <summary>
        /// SetupDiSetClassInstallParams는 주어진 장치 정보 세트 및 선택적으로 개별 장치 정보 요소에 대한 DI_FUNCTION 코드를 설정합니다.
        /// https://stackoverflow.com/questions/54716853/how-to-enable-a-disabled-device-through-c-sharp-windows-forms-application
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, IntPtr ClassInstallParams, int ClassInstallParamsSize);

        /// <summary>
        /// 주어진 장치 정보 세트 및 선택적으로 개별 장치 정보 요소에 대한 DI_FUNCTION 코드를 설정합니다
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, [In] ref SP_PROPCHANGE_PARAMS ClassInstallParams, uint ClassInstallParamsSize);

        /// <summary>
        /// 장치 행동을 바꾸기 위해 DIF_PROPERTYCHANGE DIF 명령을 실행함
        /// </summary>
        /// SetupDiSetClassInstallParams DIF_PROPERTYCHANGE 명령을 먼저 호출해줘야 함
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        public static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// DI_FUNCTION 작업을 수행할 클래스 설치자 모듈을 호출합니다.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        public static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, IntPtr DeviceInfoData);

        /// <summary>
        /// 디바이스의 상태를 반환함
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int CM_Get_DevNode_Status(out UInt32 status, out UInt32 probNum, uint devInst, Int32 flags);

        /// <summary>
        /// 디바이스의 상태 변경을 위해
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiChangeState([In] IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// 디바이스의 상태 변경을 위해
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiChangeState([In] IntPtr deviceInfoSet, [In] IntPtr DeviceInfoData);

        /// <summary>
        /// 디바이스 인스턴스 ID를 받아옴
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, System.Text.StringBuilder DeviceInstanceId, UInt32 DeviceInstanceIdSize, [In, Out] ref UInt32 RequiredSize);

        // 장치를 비활성화하는 기본 함수
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int CM_Disable_DevNode(uint devInst, uint flags);

        // 장치를 활성화하는 기본 함수
        [DllImport("cfgmgr32.dll", SetLastError = true)]
        public static extern int CM_Enable_DevNode(uint dnDevInst, uint ulFlags);


        /// <summary>
        /// Sequential layout keeps field order as declared so the marshalled layout follows the
        /// native DEV_BROADCAST_HANDLE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HANDLE
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
            public IntPtr dbch_handle;
            public IntPtr dbch_hdevnotify;
            public Guid dbch_eventguid;
            public int dbch_nameoffset;
            public byte dbch_data;
            public byte dbch_data1;
        }

        /// <summary>
        /// 장치 정보 요소. a device information element structure
        /// DeviceInfoSet에 나열된 디바이스 정보이고, cbSize의 size는 structure의 size 의미.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// cbSize must equal Marshal.SizeOf of this struct; the Reserved field being IntPtr
            /// makes the size differ between 32-bit and 64-bit processes.
            /// </summary>
            public int cbSize;
            public Guid ClassGuid;
            /// <summary>
            /// DevInst is the devnode handle that CM_Get_DevNode_Status, CM_Disable_DevNode and
            /// CM_Enable_DevNode take as input.
            /// </summary>
            public uint DevInst;
            public IntPtr Reserved;
        }
    }
}
