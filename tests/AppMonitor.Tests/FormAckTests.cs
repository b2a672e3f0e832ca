/*
 * Tests the confirmation dialogs that MapMonitor opens for scheme request packets. Each test
 * builds packets with Request, passes them to SetReceiveData on a fresh MonitorRig, and pumps
 * messages with WaitFor until the dialogs show. It then reads their controls by name and the lines
 * logged by the frame stub. Covered are the answers sent on allow and deny, requests too short to
 * be answered, the login and privilege gate, and a timeout packet that closes dialogs by scheme
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Dalvelia.Monitor.AppMonitor.Tests
{
	public class FormAckTests
	{
        /// <summary>
        /// 联动请求包：方案号、方案名、提示操作及动作列表
        /// </summary>
        static byte[] Request(int schemeNo, string name, string hint, params string[] actions)
        {
            // Header 0 0 1 1, then the scheme number as four bytes in machine byte order (05 00 00
            // 00 on a little-endian host); every text is UTF-16 with its byte count in front.
            List<byte> packet = new List<byte> { 0, 0, 1, 1 };
            packet.AddRange(BitConverter.GetBytes(schemeNo));
            byte[] text = Encoding.Unicode.GetBytes(name);
            // The name length is one byte and the hint length two bytes, low byte first: "请确认" is
            // 6 bytes, so 06 00.
            packet.Add((byte)text.Length);
            packet.AddRange(text);
            text = Encoding.Unicode.GetBytes(hint);
            packet.AddRange(new[] { (byte)text.Length, (byte)(text.Length >> 8) });
            packet.AddRange(text);
            // One count byte, then each action with a one-byte length; with no actions only a 0 is
            // written, and it is the packet's last byte.
            packet.Add((byte)actions.Length);
            foreach (string action in actions)
            {
                text = Encoding.Unicode.GetBytes(action);
                packet.Add((byte)text.Length);
                packet.AddRange(text);
            }
            return packet.ToArray();
        }

        static Control Find(Form dialog, string name)
        {
            // Searches nested controls too; a name that is not found throws on [0].
            return dialog.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ARequestOpensADialogWhoseAnswerGoesToTheFrame()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.SetReceiveData(0, Request(5, "消防", "请确认", "开门", "报警"));
                rig.Monitor.SetReceiveData(0, Request(6, "排烟", "请确认"));
                // Dialogs appear only once messages are pumped, hence WaitFor rather than an
                // immediate check.
                Assert.True(rig.WaitFor(() => rig.Dialogs.Length == 2));
                Form dialog = rig.Dialogs.Single(f => Find(f, "labSchemeName").Text == "消防");
                Assert.Equal("请确认", Find(dialog, "tbDesc").Text);
                Assert.Equal(new object[] { "开门", "报警" }, ((ListBox)Find(dialog, "lbActions")).Items.Cast<object>());
                // A request that carries actions cannot just be closed; it has to be answered.
                Assert.False(Find(dialog, "btnClose").Enabled);
                Assert.Contains("AddEvent 1 0 消防联动请求确认到达  0", rig.Lines);

                ((Button)Find(dialog, "btnAllow")).PerformClick();
                // The reply is 02 00 01 02, scheme 05 00 00 00, 01 for allow, then 07 00 00 00,
                // which matches the user number "7" the rig logs in with; it is sent with flag 1
                // to module 3.
                Assert.Equal("SendToFrame 1 3: 02 00 01 02 05 00 00 00 01 07 00 00 00", rig.Lines.Last());
                ((Button)Find(rig.Dialogs.Single(), "btnDeny")).PerformClick();
                // Deny answers scheme 6 with 00 in the same place; after both answers no dialog is
                // left open.
                Assert.Equal("SendToFrame 1 3: 02 00 01 02 06 00 00 00 00 07 00 00 00", rig.Lines.Last());
                Assert.Empty(rig.Dialogs);
            }
        }

        [Fact]
        public void ARequestThatEndsInsideOrRightAfterTheHintIsForInformationOnly()
        {
            // The hint has 5 characters (10 bytes) and there are no actions. Cutting 3 bytes drops
            // the count byte and the last hint character; cutting 1 drops only the count byte, so
            // the packet ends right after the hint.
            foreach (int cut in new[] { 3, 1 })
            using (MonitorRig rig = new MonitorRig())
            {
                byte[] request = Request(5, "消防", "请确认方案");
                rig.Monitor.SetReceiveData(0, request.Take(request.Length - cut).ToArray());
                Assert.True(rig.WaitFor(() => rig.Dialogs.Length == 1));
                Form dialog = rig.Dialogs[0];
                // Neither answer button works, and closing the dialog sends nothing to the frame.
                Assert.False(Find(dialog, "btnAllow").Enabled);
                Assert.False(Find(dialog, "btnDeny").Enabled);
                ((Button)Find(dialog, "btnClose")).PerformClick();
                Assert.Empty(rig.Dialogs);
                Assert.DoesNotContain(rig.Lines, l => l.StartsWith("SendToFrame"));
            }
        }

        [Fact]
        public void NoDialogBeforeLoginOrForPrivilegeOne()
        {
            // Both rigs are built before the loop, and using disposes each one after its turn.
            foreach (MonitorRig rig in new[] { new MonitorRig(login: false), new MonitorRig(privilege: 1) })
                using (rig)
                {
                    rig.Monitor.SetReceiveData(0, Request(5, "消防", "请确认"));
                    // Waits the full 1.5 s expecting no dialog; the absence of AddEvent shows the
                    // request was not announced either.
                    Assert.False(rig.WaitFor(() => rig.Dialogs.Length > 0, 1500));
                    Assert.DoesNotContain(rig.Lines, l => l.StartsWith("AddEvent"));
                }
        }

        [Fact]
        public void ATimeoutClosesEveryDialogOfItsSchemeOnly()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.SetReceiveData(0, Request(5, "消防", "请确认"));
                rig.Monitor.SetReceiveData(0, Request(5, "消防", "再确认"));
                rig.Monitor.SetReceiveData(0, Request(6, "排烟", "请确认"));
                Assert.True(rig.WaitFor(() => rig.Dialogs.Length == 3));
                // The timeout packet is 0 0 1 3 followed by scheme 5 as four bytes.
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 1, 3, 5, 0, 0, 0 });
                // Checked without WaitFor, so both scheme-5 dialogs must be closed by the time
                // SetReceiveData returns, while the scheme-6 dialog stays open.
                Assert.Equal("排烟", Find(rig.Dialogs.Single(), "labSchemeName").Text);
            }
        }
	}
}
