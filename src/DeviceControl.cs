/*
 * Applies per-class block or allow policies to the devices currently present.
 * SetDeviceControlPolicy opens one device information set over all setup classes, reads each
 * device's description, friendly name, hardware ID and class GUID, and matches the GUID against a
 * fixed table. For a matching device it reads the started flag from the configuration manager and
 * passes that state, with the class's policy string from Utils, to changeDeviceStatus. That method
 * then disables or enables the device node and writes an event log entry. The constructor calls
 * Utils.ReadConfig, so this happens before any policy field is read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace dradaVex
{
    /// <summary>
    /// 장치 클래스별(모뎀, 무선, IEEE 1394, PCMCIA, COM Port, 적외선) 차단/허용 정책을 적용
    /// </summary>
    internal class DeviceControl
    {
        /// <summary>
        /// Values are uppercase and have no braces, matching the form deviceClass takes after
        /// normalisation, so the exact comparisons below succeed. Keys are the labels used in the
        /// trace output.
        /// </summary>
        private Dictionary<string, string> DEVICECLASS = new Dictionary<string, string>()
        {
            { "MODEM", "4D36E96D-E325-11CE-BFC1-08002BE10318" },
            { "NET", "4D36E972-E325-11CE-BFC1-08002BE10318" },
            { "IEEE 1394", "6BDD1FC1-810F-11D0-BEC7-08002BE2092F"},
            { "PCMCIA", "4D36E977-E325-11CE-BFC1-08002BE10318"},
            { "Ports (COM & LPT ports)", "4D36E978-E325-11CE-BFC1-08002BE10318" },
            { "Infrared(IrDA Devices)", "6BDD1FC5-810F-11D0-BEC7-08002BE2092F"},
        };

        public DeviceControl()
        {
            /// 환경설정 파일 로드
            Utils.ReadConfig();
        }

        /// <summary>
        /// 장치 관리자 기능을 제어
        /// </summary>
        public bool SetDeviceControlPolicy()
        {
            // With DIGCF_ALLCLASSES the class argument is not used as a filter, so an empty GUID
            // is enough here.
            Guid gClass = Guid.Empty;

            /// 장치 정보 세트를 나타내는 핸들
            IntPtr deviceInfoSet = Native.SetupDiGetClassDevs(ref gClass,
                                                            0,
                                                            IntPtr.Zero,
                                                            Native.DIGCF_ALLCLASSES | Native.DIGCF_PRESENT);

            // If the set cannot be created, the method returns false and touches no device.
            if (deviceInfoSet == (IntPtr)Native.INVALID_HANDLE_VALUE)
            {
                return false;
            }

            // The finally block destroys the information set even when an exception escapes the
            // loop.
            try
            {
                Native.SP_DEVINFO_DATA aDevData = new Native.SP_DEVINFO_DATA();
                // SetupDiEnumDeviceInfo needs cbSize set to the struct size. The same struct is
                // reused for every index, and the loop ends at the first index the call rejects.
                aDevData.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA));

                /// 장치 목록을 처음부터 끝까지 반복하여 보는 루프
                for (int record = 0; Native.SetupDiEnumDeviceInfo(deviceInfoSet, record, ref aDevData); record++)
                {
                    /// <summary>
                    /// Fresh buffers are made for each device, so a fallback string appended for
                    /// one device never carries over to the next.
                    /// </summary>
                    StringBuilder sClass = new StringBuilder(Native.MAX_DEV_LEN);
                    StringBuilder sDevDesc = new StringBuilder(Native.MAX_DEV_LEN);
                    StringBuilder sFriendlyName = new StringBuilder(Native.MAX_DEV_LEN);
                    StringBuilder sHid = new StringBuilder(Native.MAX_DEV_LEN);

                    uint iType;
                    uint nReqSize;

                    /// <summary>
                    /// If a property read fails, its buffer gets a placeholder text. These
                    /// placeholders contain neither "802.11" nor "COM", so they can never pass the
                    /// friendly-name filters below.
                    /// </summary>
                    if (!Native.SetupDiGetDeviceRegistryProperty(deviceInfoSet,
                                                                ref aDevData,
                                                                Native.SPDRP_DEVICEDESC,
                                                                out iType,
                                                                sDevDesc,
                                                                Native.MAX_DEV_LEN,
                                                                out nReqSize))
                    {
                        sDevDesc.Append("Unknown Device");
                    }

                    if (!Native.SetupDiGetDeviceRegistryProperty(deviceInfoSet,
                                                                ref aDevData,
                                                                Native.SPDRP_FRIENDLYNAME,
                                                                out iType,
                                                                sFriendlyName,
                                                                Native.MAX_DEV_LEN,
                                                                out nReqSize))
                    {
                        sFriendlyName.Append("No Friendly Name");
                    }

                    if (!Native.SetupDiGetDeviceRegistryProperty(deviceInfoSet,
                                                                ref aDevData,
                                                                Native.SPDRP_HARDWAREID,
                                                                out iType,
                                                                sHid,
                                                                Native.MAX_DEV_LEN,
                                                                out nReqSize))
                    {
                        sHid.Append("No Hardware ID");
                    }

                    /// <summary>
                    /// The result is ignored. If the read fails, sClass stays empty, no table value
                    /// matches, and the device is only traced.
                    /// </summary>
                    Native.SetupDiGetDeviceRegistryProperty(deviceInfoSet,
                                                            ref aDevData,
                                                            Native.SPDRP_CLASSGUID,
                                                            out iType,
                                                            sClass,
                                                            Native.MAX_DEV_LEN,
                                                            out nReqSize);


                    /// <summary>
                    /// For example, "{4d36e978-e325-11ce-bfc1-08002be10318}" becomes
                    /// "4D36E978-E325-11CE-BFC1-08002BE10318".
                    /// </summary>
                    string deviceClass = Regex.Replace(sClass.ToString().ToUpper(), @"[{}]", "");
                    string deviceCategory = "알 수 없음";
                    /// <summary>
                    /// This lookup only picks the label for the trace. The branches below do their
                    /// own case-sensitive comparisons, which still work because deviceClass is
                    /// already uppercased.
                    /// </summary>
                    foreach (var kvp in DEVICECLASS)
                    {
                        if (kvp.Value.Equals(deviceClass, StringComparison.OrdinalIgnoreCase))
                        {
                            deviceCategory = kvp.Key;
                            break;
                        }
                    }

                    /// 디버그 출력
                    Trace.WriteLine($"[draviNorDevice] 장치 {record + 1}:");
                    Trace.WriteLine($"  📌 장치 유형 : {deviceCategory}");
                    Trace.WriteLine($"  📌 장치 설명 : {sDevDesc}");
                    Trace.WriteLine($"  🔹 친숙한 이름 : {sFriendlyName}");
                    Trace.WriteLine($"  🔹 하드웨어 ID : {sHid}");
                    Trace.WriteLine($"  🔹 클래스 GUID : {deviceClass}");
                    Trace.WriteLine("--------------------------------------");

                    /// 장치의 상태(활성화, 비활성화) 정보를 획득
                    DeviceStatus devStatus = DeviceStatus.Unknown;

                    /// 장치의 상태(활성화, 비활성화) 확인
                    if (Native.CM_Get_DevNode_Status(out uint status, out uint problemNumber, aDevData.DevInst, 0) == Native.CR_SUCCESS)
                    {
                        // Only the DN_STARTED bit (0x8) decides the state. A status of 0x180A is
                        // Enabled, and 0x1802 is Disabled. If the status call fails, the state
                        // stays Unknown, and changeDeviceStatus then leaves the device unchanged.
                        devStatus = (status & Native.DN_STARTED) > 0 ? DeviceStatus.Enabled : DeviceStatus.Disabled;
                    }

                    /// 검색할 장치의 디바이스 클래스의 GUID 가 포함됨(모뎀, 무선, IEEE 1394, PCMCIA, COM Port, 적외선)
                    if (deviceClass.Equals(DEVICECLASS["MODEM"]) || deviceClass.Equals(DEVICECLASS["NET"]))
                    {
                        // Modem and network devices share the modem policy, but only when the
                        // friendly name contains "802.11". Every other network adapter is left as
                        // it is.
                        if (sFriendlyName.ToString().Contains("802.11"))
                        {
                            changeDeviceStatus(deviceInfoSet, aDevData, "모뎀 장치", devStatus, Utils.m_strModem);
                        }
                    }
                    else if (deviceClass.Equals(DEVICECLASS["IEEE 1394"]))
                    {
                        // IEEE 1394, PCMCIA and infrared devices get their policy without any name
                        // filter. The result of changeDeviceStatus is not checked.
                        changeDeviceStatus(deviceInfoSet, aDevData, "IEEE 1394", devStatus, Utils.m_strIEEE1394);
                    }
                    else if (deviceClass.Equals(DEVICECLASS["PCMCIA"]))
                    {
                        changeDeviceStatus(deviceInfoSet, aDevData, "PCMCIA", devStatus, Utils.m_strPCMCIA);
                    }
                    else if (deviceClass.Equals(DEVICECLASS["Ports (COM & LPT ports)"]))
                    {
                        // The case-sensitive "COM" test excludes printer ports and other
                        // port-class devices whose names lack it.
                        if (sFriendlyName.ToString().Contains("COM"))
                        {
                            changeDeviceStatus(deviceInfoSet, aDevData, "COM 포트", devStatus, Utils.m_strCOMPort);
                        }
                    }
                    else if (deviceClass.Equals(DEVICECLASS["Infrared(IrDA Devices)"]))
                    {
                        changeDeviceStatus(deviceInfoSet, aDevData, "적외선", devStatus, Utils.m_strInfrared);
                    }
                }


            }
            finally
            {
                Native.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            // Returns true whenever enumeration ran, even if some device changes failed.
            return true;
        }

        /// <summary>
        /// 장치의 상태를 변경 처리
        /// </summary>
        /// <param name="hDevInfo">장치 정보 세트 핸들</param>
        /// <param name="DeviceInfoData">장치 정보 요소</param>
        /// <param name="strDeviceName">장치 이름</param>
        /// <param name="status">현재 장치 상태</param>
        /// <param name="strNewStatus">정책 값("1": 차단, "0": 허용)</param>
        private bool changeDeviceStatus(IntPtr hDevInfo, Native.SP_DEVINFO_DATA DeviceInfoData, string strDeviceName, DeviceStatus status, string strNewStatus)
        {
            /// 상태를 DeviceStatus 값으로(활성화, 비활성화)로 변경 처리
            DeviceStatus newStatus = DeviceStatus.Unknown;
            // newStatus stays Unknown unless one of the two branches below picks a real change,
            // and every path that leaves it Unknown returns early.
            string newStatusAction = "unknown";
            // "1" disables the device only when it is currently Enabled. A device that is Disabled
            // or Unknown returns true with no call made.
            if (strNewStatus.Equals("1"))
            {
                newStatusAction = "차단";
                if (status == DeviceStatus.Enabled)
                {
                    newStatus = DeviceStatus.Disabled;
                }
                else
                {
                    return true;
                }
            }
            else if (strNewStatus.Equals("0"))
            {
                newStatusAction = "허용";
                // "0" enables the device only when it is Disabled. A device that is Enabled or
                // Unknown returns true untouched.
                if (status == DeviceStatus.Disabled)
                {
                    newStatus = DeviceStatus.Enabled;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // Any other policy value changes nothing and logs nothing.
                return true;
            }

            // Exceptions from the native calls are traced and reported as false, like a nonzero
            // result code.
            try
            {
                Trace.WriteLine($"[DEBUG] {strDeviceName} 상태 변경 시작: {newStatusAction}");
                if (newStatus == DeviceStatus.Disabled)
                {
                    /// 장치 비활성화
                    int errorCode = Native.CM_Disable_DevNode(DeviceInfoData.DevInst, 0);
                    // Any result other than CR_SUCCESS returns before the event log entry is
                    // written, so only changes that were applied get logged.
                    if (errorCode != Native.CR_SUCCESS)
                    {
                        // 비활성화 실패에 대한 오류 처리
                        Trace.WriteLine($"[draviNorDevice] CM_Disable_DevNode failed with error code: {errorCode}");
                        return false;
                    }
                }
                else if (newStatus == DeviceStatus.Enabled)
                {
                    /// 장치 활성화
                    int errorCode = Native.CM_Enable_DevNode(DeviceInfoData.DevInst, 0);
                    if (errorCode != Native.CR_SUCCESS)
                    {
                        // 활성화 실패에 대한 오류 처리
                        Trace.WriteLine($"[draviNorDevice] CM_Enable_DevNode failed with error code: {errorCode}");
                        return false;
                    }
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("[draviNorDevice] [" + strDeviceName + "] Failed to set device status. " + e.ToString());
                return false;
            }

            // Reached only after a disable or enable call returned CR_SUCCESS. The text combines
            // the device label and the action, for example "COM 포트 차단".
            Utils.SetwizMEventLog($"B4001관리자 - {strDeviceName} {newStatusAction} 정책");
            Trace.WriteLine("[draviNorDevice] Succeed to " + strDeviceName + " " + newStatusAction + " 정책");
            return true;
        }
    }
}
