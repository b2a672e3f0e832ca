// 主框架的替身（stand-in）：图元及设备对象属于厂商的图形层与设备层，无包可取。
// 图元只持有其属性；设备对象把收到的每个调用连同自己的名字写成一行。
using System.Collections;
using System.IO;

namespace Dalvelia.Monitor.Frame
{
	/// <summary>
    /// 图元，持有样式、设备类型、设备号及按模块标识号保存的应用对象
	/// </summary>
	public class MapObject
	{
        private int m_deviceType;
        private int m_deviceCode;

        public MapObject(int elementStyle, int deviceType, int deviceCode)
        {
            ElementStyle = elementStyle;
            m_deviceType = deviceType;
            m_deviceCode = deviceCode;
            AppObjects = new Hashtable();
        }

        public int ElementStyle { get; private set; }
        /// <summary>
        /// 应用对象表，索引主键为应用功能模块标识号
        /// </summary>
        public Hashtable AppObjects { get; private set; }

        public object GetAppObject(int appObjId) { return AppObjects[appObjId]; }
        public int GetDeviceType() { return m_deviceType; }
        public int GetDeviceCode() { return m_deviceCode; }
	}

	/// <summary>
    /// 设备对象，设备层中对应一个图元的设备管理对象
	/// </summary>
	public class MonitorDevice
	{
        private string m_name;
        private TextWriter m_log;

        public MonitorDevice(string name, TextWriter log)
        {
            m_name = name;
            m_log = log;
        }

        public void Init(IAppMonitor appMonitor, IShowEvent showEvent) { Write("Init"); }
        public void Start() { Write("Start"); }
        public void Stop() { Write("Stop"); }
        public void SetUserRight(string userNo, int privilege) { Write("SetUserRight " + userNo + " " + privilege); }
        public void ShowContextMenu(int mouseX, int mouseY) { Write("ShowContextMenu " + mouseX + " " + mouseY); }
        public void ShowWindow() { Write("ShowWindow"); }
        public void ReceiveData(byte[] data) { Write("ReceiveData " + MainFrame.Hex(data)); }
        public void SecondDeal() { Write("SecondDeal"); }
        public void QueryNewData() { Write("QueryNewData"); }

        private void Write(string call)
        {
            MainFrame.Write(m_log, m_name + " " + call);
        }
	}
}
