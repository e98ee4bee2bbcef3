/*
 * Appends timestamped trace messages to a log file, opening the file in append mode for each write
 * and closing it straight after. The constructor empties the file first, so each listener starts a
 * fresh log.
 */
using System;
using System.Linq;
using System.Diagnostics;

using System.IO;

namespace SelfHostComponent.Class
{
    internal class MyTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Only non-null inside a single Write or WriteLine call.
        /// </summary>
        private TextWriter sw;
        private string logPath;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">ログ出力先のファイルのフルパス</param>
        public MyTraceListener(string path)
        {
            logPath = path;
            // StreamWriter without the append flag creates the file or truncates it to empty;
            // disposing it at once leaves no handle open.
            using (new StreamWriter(logPath))
            {
            }
        }

        /// <summary>
        /// メッセージを書き込む (改行しない)
        /// </summary>
        /// <param name="s">書き込むメッセージ</param>
        public override void Write(string s)
        {
            if (sw == null)
            {
                sw = new StreamWriter(logPath, true);
            }
            // DateTime.Now here uses the current culture's default format, unlike WriteLine, and a
            // comma follows each message instead of a newline.
            sw.Write(string.Concat("[", DateTime.Now, "] ", s, ","));
            sw.Close();
            sw = null;
        }

        /// <summary>
        /// メッセージを書き込む (改行する)
        /// </summary>
        /// <param name="s">書き込むメッセージ</param>
        public override void WriteLine(string s)
        {
            // 書き込みは都度。クラス生成時にオープンしておくと、
            // プロセスのクラッシュ時にトレースが書き込めなくなる。
            // だから都度クローズしている
            if (sw == null)
            {
                sw = new StreamWriter(logPath, true);
            }
            sw.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + "] " + s);
            sw.Close();
            sw = null;
        }

        /// <summary>
        /// Left empty because no file stays open between writes.
        /// </summary>
        public override void Close()
        {
        }

        ~MyTraceListener()
        {
            Close();
        }
    }
}
