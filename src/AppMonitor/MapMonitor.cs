/*
 * Monitoring module that owns the device objects placed on the map and routes incoming packets to
 * them. SetReceiveData splits packets by type: monitoring data goes into m_dataQueue and wakes
 * taskThreadProc, which hands each payload to the devices stored in m_devTab under a matching key.
 * Scheme-linkage requests go into m_ackDataQueue, which ackTimer_Tick drains on the UI thread to
 * open FormAck dialogs, tracked per scheme number in m_ackFormTab; timeout messages close those
 * dialogs. Init must run before Start, which builds the device table and starts both timers and
 * the worker thread; Stop undoes this. Outgoing packets are framed by SendToFrame and
 * TransmitSend.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using Dalvelia.Monitor.Frame;

namespace Dalvelia.Monitor.AppMonitor
{
	/// <summary>
    /// 用户业务模块程序
	/// </summary>
	public class MapMonitor : AppObject, IAppMonitor
	{
        #region 变量定义

        #region 当前操作员信息

        /// <summary>
        /// Operator identity from SetUserRight; the number is passed to each FormAck as the text it
        /// puts in its reply.
        /// </summary>
        private string m_curUserNo;
        private string m_curUserName;
        /// <summary>
        /// Privilege level; SchemeHandler opens no dialog when it equals 1, and devices receive it
        /// only when Active runs.
        /// </summary>
        private int m_curPrivilege;

        /// <summary>
        /// 登录标志
        /// </summary>
        bool m_isLogin = false;

        #endregion

        #region 设备数据处理
        /// <summary>
        /// 设备数据接收队列
        /// </summary>
        Queue m_dataQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// 数据处理线程
        /// </summary>
        Thread taskThread = null;
        /// <summary>
        /// 中断事件
        /// </summary>
        AutoResetEvent quitEvent = null;
        /// <summary>
        /// 数据处理事件
        /// </summary>
        AutoResetEvent dealEvent = null;
        /// <summary>
        /// 定时器，定时处理联动确认请求
        /// </summary>
        private System.Windows.Forms.Timer ackTimer;
        /// <summary>
        /// 设备对象表，用于存放图模上的设备对象，根据设备SocketId及DeviceCode进行索引
        /// </summary>
        Hashtable m_devTab = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// 定时器，定时调用设备对象的秒处理方法
        /// </summary>
        System.Timers.Timer devTimer = new System.Timers.Timer();
        #endregion

        #region 方案联动确认处理
        /// <summary>
        /// 确认联动确认表标志
        /// true：有数据
        /// </summary>
        bool m_hasAckReq = false;
        /// <summary>
        /// 方案确认相关的联动请求数据
        /// </summary>
        Queue m_ackDataQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// 鼠标事件标志，用于控制当收不到鼠标事件时，不进行相关处理
        /// </summary>
        bool m_isMouseEvent = false;
        /// <summary>
        /// 方案确认窗口表，索引主键为方案号，根据该键值查询该联动请求得对话框，若先后有多个方案发送确认请求，则采用打开新窗口的方式实现。
        /// </summary>
        System.Collections.Hashtable m_ackFormTab = new System.Collections.Hashtable();
        #endregion
        
        #endregion

        #region 保密调用

        public MapMonitor()
        {
            // Identifier passed to GetAppObject to fetch this module's device object from each map
            // element.
            m_appObjID = 2;
        }

		public override void Init(Dalvelia.Monitor.Frame.IFrame iFrame, System.Windows.Forms.Form owner)
		{
			// Timers and events are created here, so Init must precede Start and Stop.
			base.Init(iFrame, owner);

            //创建监控及监视定时器
            devTimer.Elapsed += new System.Timers.ElapsedEventHandler(devTimer_Elapsed);
            // devTimer is a System.Timers.Timer, so Elapsed runs on a thread-pool thread, apart
            // from the UI and from taskThreadProc.
            devTimer.Interval = 1000;

            // A Windows Forms timer raises Tick on the UI thread, which is where FormAck windows
            // get created.
            ackTimer = new System.Windows.Forms.Timer();
            ackTimer.Interval = 1000;
            ackTimer.Tick += new System.EventHandler(this.ackTimer_Tick);

            //创建数据处理任务线程
            dealEvent = new AutoResetEvent(false);
            // Both events are auto-reset: one Set wakes one wait and then clears itself.
            quitEvent = new AutoResetEvent(false);
		}

        public override void SetUserRight(string user, string name, int right)
        {
            m_curUserNo = user;
            m_curUserName = name;
            m_curPrivilege = right;
            // Rights are only stored here; they reach the devices when Active calls
            // SetUserRightToDevice.
            m_isLogin = true;
        }

        /// <summary>
        /// 应用功能模块启动，启动定时器、应用功能接收线程
        /// </summary>
        public override bool Start()
        {
            //从图形层获取设备对象列表
            InitDevObjects();

            //启动监控定时器
            devTimer.Start();
            ackTimer.Start();

            //启动数据处理任务线程
			taskThread = new Thread(new ThreadStart(taskThreadProc));
			taskThread.Name = "监控消息处理线程";
			// The worker starts after InitDevObjects, so m_devTab is filled before any queued data
			// is looked up.
			taskThread.Start();

			return true;
		}
															 
		public override void Stop()
		{
			if (taskThread != null)
			{
				// Signals the quit branch of taskThreadProc and waits for the thread to end before
				// the timers and devices are stopped.
				quitEvent.Set();
				taskThread.Abort();
				taskThread.Join();
			}
			devTimer.Stop();
            ackTimer.Stop();
            // Devices are stopped and the table emptied; a later Start rebuilds it.
            FreeDevObjects();
		}

        public override bool Active()
        {
            //设置图形层进入只读模式
            iFrame.iMap.SetEditerStatus(false);
            //创建全图移动工具
            iFrame.iMap.CreateMoveTool();
            //显示刷新图形
            iFrame.iMap.ShowMap(true);
            //活动菜单项
			iFrame.iControlMenuTool.SetMenuItem(3, 1, true);
			iFrame.iControlMenuTool.SetMenuItem(3, 2, true);
			iFrame.iControlMenuTool.SetMenuItem(3, 3, true);

            //活动工具栏项
            iFrame.iControlMenuTool.SetToolBar(3, 1, true);
            iFrame.iControlMenuTool.SetToolBar(3, 2, true);
            iFrame.iControlMenuTool.SetToolBar(3, 3, true);
            // This toolbar item is enabled here, but DeActive leaves it as it is.
            iFrame.iControlMenuTool.SetToolBar(4, 18, true);

            //设置监控权限
            SetUserRightToDevice();
            
            return true;
        }

        public override void DeActive()
        {
            iFrame.iControlMenuTool.SetMenuItem(3, 1, false);
            iFrame.iControlMenuTool.SetMenuItem(3, 2, false);
            iFrame.iControlMenuTool.SetMenuItem(3, 3, false);
            iFrame.iControlMenuTool.SetToolBar(3, 1, false);
            iFrame.iControlMenuTool.SetToolBar(3, 2, false);
            iFrame.iControlMenuTool.SetToolBar(3, 3, false);
        }

        /// <summary>
        /// 当在图形界面中点击右键时调用
        /// </summary>
        /// <param name="mouseX">鼠标的X坐标</param>
        /// <param name="mouseY">鼠标的Y坐标</param>
        public override void ShowContexMenu(object obj, int mouseX, int mouseY)
        {
            // Right-click handling waits for both a login and a first Connet call, which is what
            // sets m_isMouseEvent.
            if (!m_isLogin || !m_isMouseEvent)
                return;

            try
            {
                // A failed cast of obj or of the app object ends in the catch, and the click is
                // ignored.
                MapObject mapObj = (MapObject)obj;
                if (mapObj.ElementStyle == 0) //非长方形图标不做后续处理
                    return;
                MonitorDevice device = (MonitorDevice)mapObj.GetAppObject(m_appObjID);
                if (device == null) //无对应设备管理界面
                    return;
                device.ShowContextMenu(mouseX, mouseY);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// 当在图形界面中双击时调用
        /// </summary>
        public override void ShowWindow(object obj)
        {
            // Same gating and lookup as ShowContexMenu; a double-click opens the device's own
            // window.
            if (!m_isLogin || !m_isMouseEvent)
                return;

            try
            {
                MapObject mapObj = (MapObject)obj;
                if (mapObj.ElementStyle == 0) //非长方形图标不做后续处理
                    return;
                MonitorDevice device = (MonitorDevice)mapObj.GetAppObject(m_appObjID);
                if (device == null) //无对应设备管理界面
                    return;
                device.ShowWindow();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// 应用层接收到数据，该数据不关联任何设备，是监控模块内部数据
        /// </summary>
        /// <param name="data">数据内容</param>
        public override void SetReceiveData(int socketId, byte[] data)
        {
			if (m_devTab == null)
				InitDevObjects();

            // Bytes 0 and 1 are skipped, byte 2 is the message type and byte 3 the subtype, so
            // anything shorter than four bytes is dropped.
            if (data == null || data.Length < 4)
                return;

            int i=2;

            switch (data[i++]) //消息类型
            {
                case 1:
                    switch (data[i++]) //消息内容
                    {
                        case 1: //方案执行请求联动
                            // The request body starts at byte 4 and is queued rather than shown,
                            // because the dialog is created later by ackTimer_Tick on the UI
                            // thread; the flag tells the tick there is work.
                            byte[] ackData = new byte[data.Length - 4];
                            Array.Copy(data, 4, ackData, 0, data.Length - 4);
                            m_ackDataQueue.Enqueue(ackData);
                            m_hasAckReq = true;
                            break;
                        case 3: //方案执行超时
                            // A timeout needs eight bytes: the scheme number sits in bytes 4 to 7,
                            // least significant first, as in the request body.
                            if (data.Length < i + 4)
                                break;
                            int schemeNo = data[i++] + data[i++] * 256 + data[i++] * 65536 + data[i++] * 65536 * 256;
                            CloseAckForm(schemeNo);
                            break;
                    }
                    break;
                case 2: //监控数据
                    // Monitoring data keeps byte 3 onward: for 9,9,2,0,5,0,7,x the queued array is
                    // 0,5,0,7,x, which taskThreadProc reads as socket 5, device code 7 and payload
                    // x.
                    byte[] devData = new byte[data.Length - 3];
                    Array.Copy(data, 3, devData, 0, data.Length - 3);
                    m_dataQueue.Enqueue(devData);
                    // One Set may cover several enqueued arrays, since the worker drains the whole
                    // queue per wake.
                    dealEvent.Set();
                    break;
            }
        }

        /// <summary>
        /// 当图形界面中图元已连接/未连接时调用
        /// 启动设备，开始通信
        /// 启动图模上没有设备的APP，如状态点班次功能类
        /// </summary>
        /// <param name="appObjId">应用程序模块标识号</param>
        public override void Connet(int appObjId)
        {
            // Any Connet call enables mouse handling; only appObjId 1 also asks every device for
            // fresh data.
            m_isMouseEvent = true;
            if (appObjId == 1)
                StartDevice();
        }
        #endregion

        #region 校验系统时间
        /// <summary>
        /// 校验系统时间
        /// 发送校准时间的数据包
        /// </summary>
        public void CheckTime()
        {
			// Time-sync packet: byte 0 is the command 0x05, then the year in two bytes and month,
			// day, hour, minute and second in one byte each.
			byte[] t = new byte[8];
            DateTime dt = DateTime.Now;

            t[0] = 0x05;
            t[1] = (byte)(dt.Year / 255);
            t[2] = (byte)(dt.Year % 255);
            t[3] = (byte)(dt.Month);
            t[4] = (byte)(dt.Day);
            t[5] = (byte)(dt.Hour);
            t[6] = (byte)(dt.Minute);
            t[7] = (byte)(dt.Second);

            iFrame.iMap.SendToFrame(0, 0, t);
        }
        #endregion

        #region 内部方法

        /// <summary>
        /// 从图模中获取关联监控模块设备图元，并初始化相应的设备管理对象，相关设备以类型＋设备号为索引保存在哈希表中
        /// </summary>
        private void InitDevObjects()
        {

            ArrayList objList = iFrame.iMap.GetObjects();
            if (objList == null || objList.Count == 0) 
                return;

            bool isOk = true;
            MonitorDevice monDevice = null;
            for (int i = 0; i < objList.Count; i++)
            {
                MapObject mapObject = (MapObject)objList[i];
                // Elements with ElementStyle 0 are skipped, the same filter the mouse handlers
                // use.
                if (mapObject.ElementStyle == 0) //非长方形图标不做后续处理
                    continue;

                //获取设备对象
                isOk = true;
                try
                {
                    // A null app object is skipped; an exception clears isOk, so that element is
                    // skipped too.
                    monDevice = (MonitorDevice)mapObject.GetAppObject(m_appObjID);
                    if (monDevice == null)
                    {
                        continue;
                    }
                }
                catch
                {
                    isOk = false;
                }

                //初始设备针对监控模块的相关接口变量
                if (isOk)
                {
                    // Failures in the device's Init or Start are swallowed, and the device is
                    // still stored in the table.
                    try
                    {
                        monDevice.Init(this, iFrame.iShowEvent);
                    }
                    catch { }

                    //启动设备管理对象
                    try
                    {
                        monDevice.Start();
                    }
                    catch { }

                    //保存到设备哈希表
                    if (m_devTab == null)
                        m_devTab = Hashtable.Synchronized(new Hashtable());
                    // Key is the device type and device code in decimal joined by '@';
                    // taskThreadProc builds its lookup key in the same text format from the two
                    // 16-bit numbers at the start of each monitoring packet.
                    string key = mapObject.GetDeviceType().ToString() + "@" + mapObject.GetDeviceCode().ToString();
                    // Several elements with the same key share one list, and each of them gets
                    // every packet for that key.
                    if (m_devTab.Contains(key))
                    {
                        ArrayList al = (ArrayList)m_devTab[key];
                        al.Add(monDevice);
                    }
                    else
                    {
                        ArrayList al = ArrayList.Synchronized(new ArrayList());
                        al.Add(monDevice);
                        m_devTab.Add(key, al);
                    }
                }
            }
        }
		
        /// <summary>
        /// 设置用户权限，将当前用户权限通知设备管理对象
        /// </summary>
        private void SetUserRightToDevice()
        {
            ArrayList al;
            foreach (Object value in m_devTab.Values)
            {
                al = (ArrayList)value;
                foreach (MonitorDevice device in al)
                    device.SetUserRight(m_curUserNo, m_curPrivilege);
            }
        }

        /// <summary>
        /// 释放设备对象，释放监控哈希表中的所有设备对象
        /// </summary>
        private void FreeDevObjects()
        {
            if (m_devTab == null) return;
            ArrayList al;
            foreach (Object value in m_devTab.Values)
            {
                al = (ArrayList)value;
                foreach (MonitorDevice device in al)
                    device.Stop();
            }
            m_devTab.Clear();
        }

        /// <summary>
        /// 数据处理线程
        /// </summary>
        private void taskThreadProc()
        {
            // WaitAny returns the lowest index among signalled handles, so a quit request is
            // served before pending data.
            WaitHandle[] events = new WaitHandle[2];
            events[0] = quitEvent;
			events[1] = dealEvent;

            while (true)
            {
                int status = WaitHandle.WaitAny(events);

                //退出事件到来则直接返回
				if (status == 0)
					return;

                //处理事件到来，则循环处理设备数据队列
                if (status == 1)
                {
                    // Several Sets on an auto-reset event can produce a single wake, so the queue
                    // is drained completely each time.
                    while (m_dataQueue.Count > 0)
                    {
                        //取数据队列
                        byte[] data = (byte[])m_dataQueue.Dequeue();
                        if (data == null || data.Length < 4)
                            continue;

                        //查找相关设备
                        int socketId = data[0] * 256 + data[1];
                        int deviceCode = data[2] * 256 + data[3];
                        string key = socketId.ToString() + "@" + deviceCode.ToString();
                        ArrayList al = (ArrayList)m_devTab[key];
                        // Packets whose key has no device are dropped silently.
                        if (al == null)
                            continue;

                        //将数据传送给设备对象, 屏蔽设备的通信参数
                        byte[] tmpData = new byte[data.Length - 4];
                        Array.Copy(data, 4, tmpData, 0, data.Length - 4);
                        for (int i = 0; i < al.Count; i++)
                        {
                            MonitorDevice dev = (MonitorDevice)al[i];
                            try
                            {
                                dev.ReceiveData(tmpData);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 启动设备，开始通信
        /// 发送数据请求命令
        /// </summary>
        private void StartDevice()
        {
            ArrayList al;
            foreach (Object value in m_devTab.Values)
            {
                al = (ArrayList)value;
                foreach (MonitorDevice device in al)
                    device.QueryNewData();
            }
        }
        #region 方案联动处理
        /// <summary>
        /// 处理方案运行数据请求
        /// </summary>
        /// <param name="data">方案运行数据缓冲区</param>
        private void SchemeHandler(byte[] data)
        {
            // The request is dropped, with no dialog and no reply, when nobody is logged in, when
            // the privilege level is 1, or when the body is too short for a scheme number.
            if (!m_isLogin || m_curPrivilege == 1) return;
            if (data == null || data.Length < 4) return;
            FormAck ackForm = new FormAck(this, iFrame, data, m_curUserNo);
            ackForm.Owner = m_owner;
            // Shown modeless so several requests can be open at once; showing it runs
            // FormAck_Load, which parses the body.
            ackForm.Show();
            ackForm.Visible = true;

            System.Diagnostics.Debug.WriteLine("show a dialog.....");

            //将方案号及窗口对象插入方案号表中
            int schemeNo = data[0] + data[1] * 256 + data[2] * 65536 + data[3] * 65536 * 256;
            // Each scheme number maps to a list, so repeated requests for one scheme each get
            // their own window.
            if (m_ackFormTab.Contains(schemeNo))
            {
                ArrayList al = (ArrayList)m_ackFormTab[schemeNo];
                al.Add(ackForm);
            }
            else
            {
                ArrayList al = new ArrayList();
                al.Add(ackForm);
                m_ackFormTab.Add(schemeNo, al);
            }
        }
        #endregion

        #endregion

        #region 定时器处理事件
        
        /// <summary>
        /// 监控模块定时器，定时调用设备对象所有方法
        /// </summary>
        private void devTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ArrayList al;
            // Runs about once a second on a pool thread; one device's exception does not skip the
            // rest.
            foreach (Object value in m_devTab.Values)
            {
                al = (ArrayList)value;
                foreach (MonitorDevice device in al)
                {
                    try
                    {
                        device.SecondDeal();
                    }
                    catch { }
                }
            }
        }
        #endregion

        private void ackTimer_Tick(object sender, EventArgs e)
        {
            //处理联动确认事件
            if (m_hasAckReq)
            {
                // Every request queued so far is handled in one tick before the flag is cleared.
                while (m_ackDataQueue.Count > 0)
                {
                    byte[] ackData = (byte[])m_ackDataQueue.Dequeue();
                    SchemeHandler(ackData);
                }
                m_hasAckReq = false;
            }
        }

        /// <summary>
        /// 当方案联动请求确认窗口关闭前由窗口对象本身调用，内部方法
        /// </summary>
        /// <param name="schemeNo">方案号</param>
        public void RemoveAckForm(int schemeNo, FormAck ackForm)
        {
            // The list stays in the table even after it becomes empty.
            if (m_ackFormTab.Contains(schemeNo))
            {
                ArrayList al = (ArrayList)m_ackFormTab[schemeNo];
                al.Remove(ackForm);
            }
        }

        /// <summary>
        /// 当方案确认超时时关闭相关的窗口
        /// </summary>
        /// <param name="schemeNo">方案号</param>
        private void CloseAckForm(int schemeNo)
        {
            if (m_ackFormTab.Contains(schemeNo))
            {
                ArrayList al = (ArrayList)m_ackFormTab[schemeNo];
                // Iterates a copy because CloseWin triggers FormAck_Closing, which calls
                // RemoveAckForm and removes the form from this same list.
                foreach (FormAck ack in al.ToArray())
                {
                    ack.CloseWin();
                }
            }
        }

        #region 数据接口

        /// <summary>
        /// 发送数据给指定类型的应用功能模块
        /// type - 应用功能模块类型，为1时发给监视模块
        /// code - 应用功能模块编码，没有实际意义，用0表示
        /// sdata[1] = 类型
        /// sdata[2] = 子类型
        /// sdata[...] = 数据内容
        /// </summary>
        /// <param name="type">走向图模的类型，2</param>
        /// <param name="code">走向图模的编号，2</param>
        /// <param name="sdata">应用内容</param>
        public void SendToFrame(int type, int code, byte[] sdata)
        {
            // Seven-byte header: 2, 0, 2, then type and code as two bytes each, high byte first;
            // type 3 and code 0 give 2,0,2,0,3,0,0 before the data.
            byte[] t = new byte[sdata.Length+7];
            int i = 0;
            t[i++] = 2;
            t[i++] = 0;
            t[i++] = 2;
            t[i++] = (byte)(type / 256);
            t[i++] = (byte)(type % 256);
            t[i++] = (byte)(code/256);
            t[i++] = (byte)(code%256);
            Array.Copy(sdata, 0, t, i, sdata.Length);
            iFrame.iMap.SendToFrame(1, 1, t);
        }

        /// <summary>
        /// 根据SocketId及设备码发送数据给指定的监控模块设备进行相应的通讯处理
        /// SocketId - 0 for frame data; 1 for browser data; 2~n-1 for app mon data
        /// sendflag - 0 for frame; 1 for app; 2 for both
        /// appObjId - only for app data send, that is when sendflag=2
        /// sdata[0] = SocketId高字节
        /// sdata[1] = SocketId低字节
        /// sdata[2] = DeviceCode高字节
        /// sdata[3] = DeviceCode低字节
        /// sdata[4] = 0 代表转发消息数据
        /// sdata[5] = cmd
        /// </summary>
        public void TransmitSend(int sendFlag, int appObjId, int cmd, byte[] sdata)
        {
            // Four-byte header 0x02, 0, 1, cmd before the data; FormAck's nine-byte reply becomes
            // 2,0,1,2 followed by those nine bytes.
            byte[] t = new byte[sdata.Length + 4];
            int i = 0;

            t[i++] = 0x02;
            t[i++] = 0;
            t[i++] = 1;
            t[i++] = (byte)cmd;
            Array.Copy(sdata, 0, t, i, sdata.Length);
            // sendFlag and appObjId are passed to the frame unchanged.
            iFrame.iMap.SendToFrame(sendFlag, appObjId, t);
        }

        #endregion
    }/*END*/
}
