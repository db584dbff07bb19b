using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace dradaVex
{
    /// <summary>
    /// 시작 시와 장치 변경 시 장치 제어 정책을 적용하는 주 창
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// 장치 제어(생성 시 환경설정 파일 로드)
        /// </summary>
        private DeviceControl m_deviceControl = new DeviceControl();

        /// <summary>
        /// 장치 알림 등록 핸들
        /// </summary>
        private IntPtr m_hDeviceNotify = IntPtr.Zero;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 정책을 적용하고 장치 변경 알림을 등록
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            m_deviceControl.SetDeviceControlPolicy();

            Native.DEV_BROADCAST_DEVICEINTERFACE notificationFilter = new Native.DEV_BROADCAST_DEVICEINTERFACE();
            notificationFilter.dbcc_size = Marshal.SizeOf(notificationFilter);
            notificationFilter.dbcc_devicetype = Native.DBT_DEVTYP_DEVICEINTERFACE;
            m_hDeviceNotify = Native.RegisterDeviceNotification(Handle,
                                                                notificationFilter,
                                                                Native.DEVICE_NOTIFY_WINDOW_HANDLE | Native.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
        }

        /// <summary>
        /// 장치 변경 알림 등록 해제
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            Native.UnregisterDeviceNotification(m_hDeviceNotify);
        }

        /// <summary>
        /// 장치가 추가/제거되면 정책을 다시 적용
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_DEVICECHANGE && m.WParam.ToInt32() == Native.DBT_DEVNODES_CHANGED)
            {
                m_deviceControl.SetDeviceControlPolicy();
            }

            base.WndProc(ref m);
        }
    }
}
