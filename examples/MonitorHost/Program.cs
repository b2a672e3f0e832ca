// 示例：扮演平台主框架（替身 stubs/Frame）启动监控模块，仅做主框架对模块所做的事。
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalvelia.Monitor.AppMonitor;
using Dalvelia.Monitor.Frame;

namespace Dalvelia.Monitor.MonitorHost
{
	/// <summary>
    /// 主框架：其窗口为模块的主窗口，每个图元一个标签，标准输入的每行为一个十六进制数据包
	/// </summary>
	static class Program
	{
        [STAThread]
        static void Main()
        {
            // UTF-8 without a byte-order mark, so the Chinese label texts and log lines reach
            // piped output with no BOM in front.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // Element gives every element device type 2, so dev1 and dev3 share the key 2@1; dev4
            // has style 0, which MapMonitorTests expect Start to skip.
            MapObject[] elements = { Element(1, 1, "dev1"), Element(1, 2, "dev2"), Element(1, 1, "dev3"), Element(0, 3, "dev4") };
            MapMonitor monitor = new MapMonitor();
            Form window = new Form();
            window.Text = "MonitorHost";
            for (int i = 0; i < elements.Length; i++)
            {
                MapObject element = elements[i];
                Label label = new Label();
                label.Text = "图元 " + element.GetDeviceType() + "@" + element.GetDeviceCode() + " 样式 " + element.ElementStyle;
                label.SetBounds(10, 10 + i * 30, 200, 24);
                // Each lambda captures the per-iteration local element, so a click reaches its own
                // label's element; e.X and e.Y are relative to the label.
                label.MouseClick += (s, e) => { if (e.Button == MouseButtons.Right) monitor.ShowContexMenu(element, e.X, e.Y); };
                label.MouseDoubleClick += (s, e) => monitor.ShowWindow(element);
                window.Controls.Add(label);
            }

            // The frame stub logs to Console.Out, the same writer the devices use.
            monitor.Init(new MainFrame(new ArrayList(elements), Console.Out), window);
            monitor.SetUserRight("7", "操作员", 2);
            monitor.Start();
            monitor.Active();
            // Per MapMonitorTests, Connet with id 1 makes each started device run QueryNewData.
            monitor.Connet(1);

            //标准输入的每行交给窗口线程处理，输入结束时关闭窗口
            Thread reader = new Thread(() =>
            {
                string line;
                // ReadLine returns null at the end of input, which ends the loop.
                while ((line = Console.ReadLine()) != null)
                {
                    // A line such as "00 00 02 00 02 00 01 AA BB" becomes nine bytes; the empty
                    // tokens left by repeated spaces are dropped.
                    byte[] packet = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
                    // Each packet is marshalled to the thread that created the window and handled
                    // there in arrival order.
                    window.BeginInvoke(new Action(() => monitor.SetReceiveData(0, packet)));
                }
                window.BeginInvoke(new Action(window.Close));
            });
            // Background, so a reader still blocked in ReadLine does not keep the process alive
            // after the user closes the window.
            reader.IsBackground = true;
            // Started on Load because BeginInvoke needs the window handle, which exists by then.
            window.Load += (s, e) => reader.Start();
            Application.Run(window);

            // Runs after the message loop ends and undoes Active and Start in reverse order.
            monitor.DeActive();
            monitor.Stop();
        }

        static MapObject Element(int style, int code, string device)
        {
            MapObject element = new MapObject(style, 2, code);
            element.AppObjects[2] = new MonitorDevice(device, Console.Out);
            return element;
        }
	}
}
