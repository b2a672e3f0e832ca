/*
 * Tests MapMonitor's lifecycle and routing, each on a fresh MonitorRig, by asserting on the lines
 * that the frame stub and the device stubs write to the shared log. They cover which devices Start
 * brings up and the per-second SecondDeal, and the map, menu and toolbar calls of Active and
 * DeActive. They also cover the Connet and login gates on device queries and clicks, how incoming
 * data is routed by device key, how outgoing calls are wrapped for the frame, and Stop.
 */
using System;
using System.Linq;
using Xunit;

namespace Dalvelia.Monitor.AppMonitor.Tests
{
	public class MapMonitorTests
	{
        [Fact]
        public void StartInitsAndStartsTheDevicesOfStyledElementsAndCallsSecondDealEachSecond()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                // dev0 has style 0 and nodev has no device, so only these three are started.
                foreach (string dev in new[] { "dev1", "dev2", "dev3" })
                {
                    Assert.Contains(dev + " Init", rig.Lines);
                    Assert.Contains(dev + " Start", rig.Lines);
                }
                // Reads Log directly because Lines hides SecondDeal; the lock matches the one
                // MainFrame.Write takes.
                Assert.True(rig.WaitFor(() => { lock (rig.Log) return rig.Log.ToString().Contains("dev2 SecondDeal"); }));
                Assert.DoesNotContain(rig.Lines, l => l.StartsWith("dev0"));
            }
        }

        [Fact]
        public void ActiveOpensTheMapAndMenusAndPassesTheUserRightDeActiveClosesTheMenus()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                // Cleared so that only the lines written by Active are checked.
                rig.Clear();
                rig.Monitor.Active();
                // The first three lines must come in exactly this order.
                Assert.Equal(new[] { "SetEditerStatus False", "CreateMoveTool", "ShowMap True" }, rig.Lines.Take(3));
                foreach (string item in new[] { "SetMenuItem 3 1", "SetMenuItem 3 2", "SetMenuItem 3 3", "SetToolBar 3 1", "SetToolBar 3 2", "SetToolBar 3 3", "SetToolBar 4 18" })
                    Assert.Contains(item + " True", rig.Lines);
                // Devices receive the user number and the privilege; the user's name is not passed
                // on.
                Assert.Contains("dev1 SetUserRight 7 2", rig.Lines);
                Assert.Contains("dev3 SetUserRight 7 2", rig.Lines);

                rig.Clear();
                rig.Monitor.DeActive();
                // Exactly these six lines: toolbar 4 button 18, which Active enabled, is left
                // alone, and no device is called.
                Assert.Equal(new[] { "SetMenuItem 3 1 False", "SetMenuItem 3 2 False", "SetMenuItem 3 3 False", "SetToolBar 3 1 False", "SetToolBar 3 2 False", "SetToolBar 3 3 False" }, rig.Lines);
            }
        }

        [Fact]
        public void ConnetOfTheFrameQueriesEachDeviceAndOtherModulesDoNot()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                // Id 3 triggers no query; id 1 queries dev1, dev2 and dev3 once each, hence the
                // count of 3.
                rig.Monitor.Connet(3);
                Assert.DoesNotContain(rig.Lines, l => l.EndsWith("QueryNewData"));
                rig.Monitor.Connet(1);
                Assert.Equal(3, rig.Lines.Count(l => l.EndsWith("QueryNewData")));
            }
        }

        [Fact]
        public void ClicksOnAnElementReachItsDeviceAfterConnet()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.ShowContexMenu(rig.Element1, 10, 20);
                rig.Monitor.ShowWindow(rig.Element2);
                // Clicks made before any Connet reach no device.
                Assert.DoesNotContain(rig.Lines, l => l.Contains("Show"));

                rig.Monitor.Connet(3);
                rig.Monitor.ShowContexMenu(rig.Element1, 10, 20);
                rig.Monitor.ShowWindow(rig.Element2);
                // The style-0 element and the element with no device get nothing, and the click
                // coordinates pass through unchanged.
                rig.Monitor.ShowContexMenu(rig.Plain, 1, 1);
                rig.Monitor.ShowWindow(rig.Plain);
                rig.Monitor.ShowContexMenu(rig.NoDevice, 1, 1);
                rig.Monitor.ShowWindow(rig.NoDevice);
                Assert.Equal(new[] { "dev1 ShowContextMenu 10 20", "dev2 ShowWindow" }, rig.Lines.Where(l => l.Contains("Show")));
            }
        }

        [Fact]
        public void ClicksDoNothingBeforeLogin()
        {
            using (MonitorRig rig = new MonitorRig(login: false))
            {
                // Without SetUserRight, clicks stay blocked even after Connet.
                rig.Monitor.Connet(1);
                rig.Monitor.ShowContexMenu(rig.Element1, 10, 20);
                rig.Monitor.ShowWindow(rig.Element1);
                Assert.DoesNotContain(rig.Lines, l => l.Contains("Show"));
            }
        }

        [Fact]
        public void DeviceDataReachesEveryDeviceUnderItsKeyOnly()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                // dev1 and dev3 both sit at 2@1 and get the trailing AA BB; dev2 at 2@2 does not.
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 2, 0, 2, 0, 1, 0xAA, 0xBB });
                // Delivery needs message pumping; once dev3 has the data, dev1 is checked
                // directly.
                Assert.True(rig.WaitFor(() => rig.Lines.Contains("dev3 ReceiveData AA BB")));
                Assert.Contains("dev1 ReceiveData AA BB", rig.Lines);
                Assert.DoesNotContain(rig.Lines, l => l.StartsWith("dev2 Receive"));
            }
        }

        [Fact]
        public void ShortPacketsAndDataWithoutADeviceAreDropped()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                // Packets of three and four bytes are too short. The next two differ only in byte
                // 6: 9 matches no device, while 2 reaches dev2.
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 2 });
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 2, 0 });
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 2, 0, 2, 0, 9, 0x11 });
                rig.Monitor.SetReceiveData(0, new byte[] { 0, 0, 2, 0, 2, 0, 2, 0x22 });
                // Waits for the last packet, then Single shows that none of the earlier three
                // reached a device.
                Assert.True(rig.WaitFor(() => rig.Lines.Contains("dev2 ReceiveData 22")));
                Assert.Single(rig.Lines, l => l.Contains("ReceiveData"));
            }
        }

        [Fact]
        public void CheckTimeSendsTheDateToTheFrame()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                DateTime now = DateTime.Now;
                rig.Monitor.CheckTime();
                // The expected bytes are 5, then the year split by 255 rather than 256 (a year
                // value of 1000 gives 3 and 235), then month and day.
                string date = BitConverter.ToString(new byte[] { 5, (byte)(now.Year / 255), (byte)(now.Year % 255), (byte)now.Month, (byte)now.Day }).Replace('-', ' ');
                Assert.StartsWith("SendToFrame 0 0: " + date, rig.Lines.Last());
                // Eight bytes in all: the five above plus three whose values are not compared.
                Assert.Equal("SendToFrame 0 0: ".Length + 8 * 3 - 1, rig.Lines.Last().Length);
            }
        }

        [Fact]
        public void SendToFrameWrapsTheDataForAnAppModule()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.SendToFrame(0x0102, 3, new byte[] { 0xAA });
                // Sent with flag 1 to id 1: 02 00 02, then 0x0102 as 01 02 and 3 as 00 03, high
                // byte first, then the data.
                Assert.Equal("SendToFrame 1 1: 02 00 02 01 02 00 03 AA", rig.Lines.Last());
            }
        }

        [Fact]
        public void TransmitSendWrapsTheCommandForADevice()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.TransmitSend(2, 4, 7, new byte[] { 0xAA, 0xBB });
                // Flag 2 and id 4 pass through unchanged; the command 7 becomes one byte after 02
                // 00 01, followed by the data.
                Assert.Equal("SendToFrame 2 4: 02 00 01 07 AA BB", rig.Lines.Last());
            }
        }

        [Fact]
        public void StopStopsEachDeviceAndEmptiesTheDeviceTable()
        {
            using (MonitorRig rig = new MonitorRig())
            {
                rig.Monitor.Stop();
                // Sorted because the order of the stops is not asserted.
                Assert.Equal(new[] { "dev1 Stop", "dev2 Stop", "dev3 Stop" }, rig.Lines.Where(l => l.EndsWith(" Stop")).OrderBy(l => l));
                // Connet(1) then queries no device, which shows the device table was emptied;
                // Dispose later calls Stop a second time on that empty table.
                rig.Monitor.Connet(1);
                Assert.DoesNotContain(rig.Lines, l => l.EndsWith("QueryNewData"));
            }
        }
	}
}
