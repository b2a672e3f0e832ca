// 主框架的替身（stand-in）：平台主框架 Dalvelia.Monitor.Frame 属于厂商，无包可取；
// 此处只有本模块调用的成员，仅让本模块的代码得以运行。
using System.Windows.Forms;

namespace Dalvelia.Monitor.Frame
{
	/// <summary>
    /// 应用功能模块基类，由主框架加载并调用其生命周期
	/// </summary>
	public abstract class AppObject
	{
        /// <summary>
        /// 应用功能模块标识号
        /// </summary>
        protected int m_appObjID;
        /// <summary>
        /// 主框架接口
        /// </summary>
        protected IFrame iFrame;
        /// <summary>
        /// 主框架窗口
        /// </summary>
        protected Form m_owner;

        /// <summary>
        /// 保存主框架接口及主框架窗口
        /// </summary>
        public virtual void Init(IFrame iFrame, Form owner)
        {
            this.iFrame = iFrame;
            m_owner = owner;
        }

        public abstract void SetUserRight(string user, string name, int right);
        public abstract bool Start();
        public abstract void Stop();
        public abstract bool Active();
        public abstract void DeActive();
        public abstract void ShowContexMenu(object obj, int mouseX, int mouseY);
        public abstract void ShowWindow(object obj);
        public abstract void SetReceiveData(int socketId, byte[] data);
        public abstract void Connet(int appObjId);
	}

	/// <summary>
    /// 监控模块提供给设备对象的调用接口
	/// </summary>
	public interface IAppMonitor
	{
        void CheckTime();
        void SendToFrame(int type, int code, byte[] sdata);
        void TransmitSend(int sendFlag, int appObjId, int cmd, byte[] sdata);
	}

	/// <summary>
    /// 主框架接口
	/// </summary>
	public interface IFrame
	{
        IShowEvent iShowEvent { get; }
        IMap iMap { get; }
        IControlMenuTool iControlMenuTool { get; }
	}

	/// <summary>
    /// 事件显示接口
	/// </summary>
	public interface IShowEvent
	{
        void AddEvent(int type, int level, string text, string detail, int flag);
	}

	/// <summary>
    /// 图形层接口
	/// </summary>
	public interface IMap
	{
        void SetEditerStatus(bool edit);
        void CreateMoveTool();
        void ShowMap(bool refresh);
        void SendToFrame(int sendFlag, int appObjId, byte[] data);
        System.Collections.ArrayList GetObjects();
	}

	/// <summary>
    /// 菜单及工具栏接口
	/// </summary>
	public interface IControlMenuTool
	{
        void SetMenuItem(int menu, int item, bool enable);
        void SetToolBar(int bar, int button, bool enable);
	}
}
