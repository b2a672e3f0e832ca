/*
 * Builds MapMonitor for each test the way a frame would: five elements, a MainFrame stub and
 * device stubs writing to one StringWriter, and an owner form. It then calls Init, an optional
 * SetUserRight and Start, in that order. Tests read the log through Lines, find open confirmation
 * dialogs through Dialogs and pump window messages with WaitFor. Dispose closes open dialogs,
 * stops the monitor and disposes the form; test parallelization is turned off for the assembly.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalvelia.Monitor.AppMonitor;
using Dalvelia.Monitor.Frame;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvelia.Monitor.AppMonitor.Tests
{
	/// <summary>
    /// 按主框架的方式装配监控模块：图元 dev1、dev3 同在 2@1，dev2 在 2@2，dev0 样式为 0，nodev 无设备
	/// </summary>
	public sealed class MonitorRig : IDisposable
	{
        /// <summary>
        /// Shared by the frame stub and every device; MainFrame.Write locks it, so the readers here
        /// lock it too.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly Form Owner = new Form();
        public readonly MapMonitor Monitor = new MapMonitor();
        public readonly MapObject Element1, Element2, Plain, NoDevice;

        /// <summary>
        /// Per FormAckTests, no login or privilege 1 means no confirmation dialog opens.
        /// </summary>
        public MonitorRig(bool login = true, int privilege = 2)
        {
            Element1 = Element(1, 1, "dev1");
            Element2 = Element(1, 2, "dev2");
            Plain = Element(0, 1, "dev0");
            NoDevice = Element(1, 3, null);
            ArrayList objects = new ArrayList { Element1, Element2, Element(1, 1, "dev3"), Plain, NoDevice };
            Monitor.Init(new MainFrame(objects, Log), Owner);
            if (login)
                Monitor.SetUserRight("7", "张三", privilege);
            Monitor.Start();
        }

        private MapObject Element(int style, int code, string device)
        {
            MapObject element = new MapObject(style, 2, code);
            // With no device, key 2 stays empty, so GetAppObject(2) yields null from the
            // Hashtable.
            if (device != null)
                element.AppObjects[2] = new MonitorDevice(device, Log);
            return element;
        }

        /// <summary>
        /// 记录的调用，不含定时器的 SecondDeal
        /// </summary>
        public string[] Lines
        {
            // A timer logs SecondDeal at unpredictable moments, so those lines are dropped to keep
            // exact-sequence assertions stable.
            get { lock (Log) return Log.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.EndsWith("SecondDeal")).ToArray(); }
        }

        public void Clear()
        {
            lock (Log) Log.GetStringBuilder().Clear();
        }

        public FormAck[] Dialogs
        {
            // Only dialogs owned by Owner that are visible and not disposed count as open.
            get { return Owner.OwnedForms.OfType<FormAck>().Where(f => !f.IsDisposed && f.Visible).ToArray(); }
        }

        /// <summary>
        /// 处理窗口消息直至条件成立或超时
        /// </summary>
        public bool WaitFor(Func<bool> done, int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checked once more so that a condition turning true right at the deadline still
            // counts.
            return done();
        }

        public void Dispose()
        {
            // Dialogs returns an array, so closing the dialogs does not change the collection
            // being iterated.
            foreach (FormAck dialog in Dialogs)
                dialog.CloseWin();
            Monitor.Stop();
            Owner.Dispose();
        }
	}
}
