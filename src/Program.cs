using System;
using System.Threading;
using System.Windows.Forms;

namespace dradaVex
{
    /// <summary>
    /// The mutex is kept in a static field so it is not collected, which would end the
    /// single-instance guard while the app still runs.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 중복 실행 체크용 뮤텍스(프로세스 수명 동안 유지)
        /// </summary>
        private static Mutex _processMutex;

        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            /// 중복 실행 체크
            if (IsExistProcessMutex(System.Diagnostics.Process.GetCurrentProcess().ProcessName))
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new Form1());
        }

        /// <summary>
        /// 프로세스 중복 실행 체크
        /// </summary>
        /// <param name="processName">프로세스명.</param>
        /// <returns>이미 실행중이면 true, 실행중이 아니면 false 반환.</returns>
        private static bool IsExistProcessMutex(string processName)
        {
            // Passing true requests initial ownership; isAbsence is true only when this call
            // created the named mutex, so a second copy with the same process name returns early.
            _processMutex = new Mutex(true, processName, out var isAbsence);
            if (isAbsence)
            {
                return false;
            }

            return true;
        }
    }
}
