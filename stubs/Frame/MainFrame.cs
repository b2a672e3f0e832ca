// 主框架的替身（stand-in）：平台主框架属于厂商，无包可取。
// 它持有给定的图元，并把收到的每个调用写成一行到给定的 TextWriter。
using System;
using System.Collections;
using System.IO;

namespace Dalvelia.Monitor.Frame
{
	/// <summary>
    /// 主框架替身，实现框架、图形层、事件显示及菜单工具栏接口
	/// </summary>
	public class MainFrame : IFrame, IMap, IShowEvent, IControlMenuTool
	{
        private ArrayList m_objects;
        private TextWriter m_log;

        public MainFrame(ArrayList objects, TextWriter log)
        {
            m_objects = objects;
            m_log = log;
        }

        public IShowEvent iShowEvent { get { return this; } }
        public IMap iMap { get { return this; } }
        public IControlMenuTool iControlMenuTool { get { return this; } }

        public void SetEditerStatus(bool edit) { Write(m_log, "SetEditerStatus " + edit); }
        public void CreateMoveTool() { Write(m_log, "CreateMoveTool"); }
        public void ShowMap(bool refresh) { Write(m_log, "ShowMap " + refresh); }
        public void SendToFrame(int sendFlag, int appObjId, byte[] data) { Write(m_log, "SendToFrame " + sendFlag + " " + appObjId + ": " + Hex(data)); }
        public void AddEvent(int type, int level, string text, string detail, int flag) { Write(m_log, "AddEvent " + type + " " + level + " " + text + " " + detail + " " + flag); }
        public void SetMenuItem(int menu, int item, bool enable) { Write(m_log, "SetMenuItem " + menu + " " + item + " " + enable); }
        public void SetToolBar(int bar, int button, bool enable) { Write(m_log, "SetToolBar " + bar + " " + button + " " + enable); }

        public ArrayList GetObjects()
        {
            Write(m_log, "GetObjects");
            return m_objects;
        }

        /// <summary>
        /// 字节数组转为十六进制文本，如 "02 00 01"
        /// </summary>
        public static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        /// <summary>
        /// 写一行，各线程共用同一写入器，故加锁
        /// </summary>
        public static void Write(TextWriter log, string line)
        {
            lock (log)
                log.WriteLine(line);
        }
	}
}
