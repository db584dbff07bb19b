using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace dradaVex
{
    /// <summary>
    /// 환경설정 파일과 이벤트 로그를 다루는 공용 기능
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// 실행 파일 옆의 환경설정 파일
        /// </summary>
        private const string CONFIG_FILE = "config.ini";

        /// 장치별 정책 값("1": 차단, "0": 허용)
        public static string m_strModem = "";
        public static string m_strIEEE1394 = "";
        public static string m_strPCMCIA = "";
        public static string m_strCOMPort = "";
        public static string m_strInfrared = "";

        /// <summary>
        /// 환경설정 파일의 "키=값" 줄을 읽어 정책 값을 설정, 없는 키는 ""
        /// </summary>
        public static void ReadConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE)))
            {
                int pos = line.IndexOf('=');
                if (pos > 0)
                {
                    config[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }

            string GetValue(string key) => config.TryGetValue(key, out string v) ? v : "";
            m_strModem = GetValue("Modem");
            m_strIEEE1394 = GetValue("IEEE1394");
            m_strPCMCIA = GetValue("PCMCIA");
            m_strCOMPort = GetValue("COMPort");
            m_strInfrared = GetValue("Infrared");
        }

        /// <summary>
        /// 응용 프로그램 이벤트 로그에 정보 항목을 기록
        /// </summary>
        /// <param name="strMessage">기록할 메시지</param>
        public static void SetwizMEventLog(string strMessage)
        {
            EventLog.WriteEntry("wizM", strMessage, EventLogEntryType.Information);
        }
    }
}
