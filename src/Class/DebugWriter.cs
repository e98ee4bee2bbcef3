using System.Diagnostics;

namespace SelfHostComponent.Class
{
    /// <summary>
    /// ログを Trace に書き込む。Program が登録した MyTraceListener がログファイルに出力する。
    /// </summary>
    public static class DebugWriter
    {
        public static void WriteLog(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
