using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the stand-in bus and registry of stubs/run, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Driver.Utility.Tests
{
    public class XPDeviceTests
    {
        /// <summary>
        /// The USB printer device-interface class GUID: it ends every device path and names the
        /// registry class key deleted below.
        /// </summary>
        const string UsbPrintGuid = "{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
        const string Missing = @"\\?\usb#VID_2D37&PID_0099#GONE#" + UsbPrintGuid;
        static readonly string Bus = Environment.GetEnvironmentVariable("USB_BUS");
        readonly BlockingCollection<ValmeviaDeviceInfo> events = new BlockingCollection<ValmeviaDeviceInfo>();
        /// <summary>
        /// Holds percentages, or -1 on failure, as the SendData tests show.
        /// </summary>
        readonly List<int> progress = new List<int>();
        readonly XPDevice xp;

        // Each test starts with an empty bus.
        public XPDeviceTests()
        {
            foreach (var folder in Directory.GetDirectories(Bus))
                Directory.Delete(folder, true);
            xp = new XPDevice();
            xp.XpDeviceEvent += events.Add;
            xp.XpDeviceUpdateEvent += progress.Add;
        }

        // Plugs a printer in with stubs/plug and returns its device path.
        static string Plug(string id, string serial, int port, string id1284, params string[] settings)
        {
            // The script path is relative to the test binaries' folder, which is set as the
            // working directory. Each argument is quoted so that values with spaces, such as the
            // printer name, stay whole.
            var args = new[] { "../../../../stubs/plug", id, serial, port.ToString(), "Printer " + serial, id1284 }.Concat(settings);
            using (var plug = Process.Start(new ProcessStartInfo("bash", string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                plug.WaitForExit();
                Assert.Equal(0, plug.ExitCode);
            }
            return @"\\?\usb#" + id + "#" + serial + "#" + UsbPrintGuid;
        }

        ValmeviaDeviceInfo NextEvent()
        {
            ValmeviaDeviceInfo device;
            Assert.True(events.TryTake(out device, 5000), "no XpDeviceEvent");
            return device;
        }

        [Fact]
        public void ListPrinterListsBothVendorsWithTheirPortsAndBootMode()
        {
            // Only vendors 2D37 and 2D84 are listed, so the VID_1234 printer must be left out. The
            // CMD field of the 1284 ID decides the status, and BOOT gives INBOOT.
            var online = Plug("VID_2D37&PID_0001", "LA1", 3, "MFG:X;CMD:TSPL;");
            var inBoot = Plug("VID_2D84&PID_0002", "LB2", 12, "MFG:X;CMD:BOOT;");
            Plug("VID_1234&PID_0003", "LC3", 3, "MFG:Y;CMD:TSPL;");
            var xp = new XPDevice();
            var listed = new List<ValmeviaDeviceInfo>();
            xp.XpDeviceEvent += listed.Add;

            xp.ListPrinter();

            // Each listed printer is also raised through XpDeviceEvent, as the same objects in the
            // same order.
            Assert.Equal(xp.PrinterList, listed);
            var list = xp.PrinterList.OrderBy(d => d.SerialNo).ToList();
            Assert.Equal(new[] { "LA1", "LB2" }, list.Select(d => d.SerialNo));
            Assert.Equal(new[] { "Printer LA1", "Printer LB2" }, list.Select(d => d.PrinterName));
            // Port numbers are padded to three digits, so 3 becomes USB003 and 12 becomes USB012.
            Assert.Equal(new[] { "USB003", "USB012" }, list.Select(d => d.UsbPortName));
            Assert.Equal(new[] { "2D37", "2D84" }, list.Select(d => d.VenderID));
            Assert.Equal(new[] { "0001", "0002" }, list.Select(d => d.PID));
            Assert.Equal(new[] { online, inBoot }, list.Select(d => d.DevicePath));
            Assert.Equal(new[] { XpDeviceStatus.Online, XpDeviceStatus.INBOOT }, list.Select(d => d.Status).ToArray());
        }

        [Fact]
        public void ListPrinterListsAPrinterWhosePortKeyIsMissing()
        {
            var path = Plug("VID_2D37&PID_0011", "NK1", 3, "MFG:X;CMD:TSPL;");
            NextEvent();
            // Removes the printer's device-interface key, after which listing still finds the
            // printer by path but with an empty name.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\" + UsbPrintGuid + @"\##?#USB#VID_2D37&PID_0011#NK1#" + UsbPrintGuid);
            var xp = new XPDevice();

            xp.ListPrinter();

            Assert.Equal(path, Assert.Single(xp.PrinterList).DevicePath);
            Assert.Equal("", xp.PrinterList[0].PrinterName);
        }

        [Fact]
        public void PrinterPluggedInInBootModeIsReportedAndListed()
        {
            Plug("VID_1234&PID_0004", "PO1", 3, "MFG:Y;CMD:TSPL;");
            // The other vendor's printer is plugged first, and the closing Assert.Empty checks
            // that it raised no event.
            Thread.Sleep(1000);
            var path = Plug("VID_2D84&PID_0005", "PB1", 3, "MFG:X;CMD:BOOT;");

            var device = NextEvent();

            Assert.Equal(path, device.DevicePath);
            Assert.Equal(XpDeviceStatus.INBOOT, device.Status);
            Assert.Contains(device, xp.PrinterList);
            Assert.Empty(events);
        }

        [Fact]
        public void UnpluggedPrinterIsReportedOfflineThenLeavesTheList()
        {
            var path = Plug("VID_2D37&PID_0006", "UN1", 3, "MFG:X;CMD:TSPL;");
            Assert.Equal(XpDeviceStatus.Online, NextEvent().Status);

            Directory.Delete(Path.Combine(Bus, path.Substring(4)), true);

            var device = NextEvent();
            Assert.Equal(path, device.DevicePath);
            Assert.Equal(XpDeviceStatus.Offline, device.Status);
            // A short pause comes first, because removal from the list may follow the Offline
            // event.
            Thread.Sleep(100);
            Assert.Empty(xp.PrinterList);
        }

        [Fact]
        public void SendDataSendsEveryByteInPiecesWithProgress()
        {
            xp.devicePath = Plug("VID_2D37&PID_0007", "SD1", 3, "MFG:X;CMD:TSPL;");
            var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

            Assert.True(xp.SendData(data));

            // This fits 2048-byte pieces and truncated percentages: 2048 × 100 / 5000 = 40, 4096 ×
            // 100 / 5000 = 81, then 100.
            Assert.Equal(new[] { 40, 81, 100 }, progress);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Bus, xp.devicePath.Substring(4), "received")));
        }

        [Fact]
        public void SendDataToAMissingPrinterFails()
        {
            xp.devicePath = Missing;

            Assert.False(xp.SendData(new byte[10]));
            Assert.Equal(new[] { -1 }, progress);
        }

        [Fact]
        public void InformationComesFromThePrinterSettings()
        {
            xp.devicePath = Plug("VID_2D84&PID_0008", "IN1", 3, "MFG:X;CMD:TSPL;", "SYSTEM/INFORMATION/MODEL=L9",
                "SYSTEM/INFORMATION/VERSION=V1.2", "SYSTEM/INFORMATION/CHECKSUM=ABCD1234", "SYSTEM/INFORMATION/SERIAL=SN99");

            Assert.Equal("L9", xp.GetModelName());
            Assert.Equal("V1.2", xp.GetVersion());
            Assert.Equal("ABCD1234", xp.GetCheckSum());
            Assert.Equal("SN99", xp.GetSerial());
        }

        [Fact]
        public void ReadDataReadsALongReplyAndGivesUpAfterTwoSecondsOfSilence()
        {
            xp.devicePath = Plug("VID_2D37&PID_0009", "RD1", 3, "MFG:X;CMD:TSPL;");
            var watch = Stopwatch.StartNew();

            Assert.Equal("", xp.ReadData("endTag"));
            // Nothing is waiting to be read, so ReadData gives up empty after about two seconds;
            // the range allows for scheduling delay.
            Assert.InRange(watch.ElapsedMilliseconds, 1900, 4000);

            // Read in two pieces, 1024 bytes and then 82.
            var reply = new string('x', 1100);
            xp.SendData(Encoding.ASCII.GetBytes("OUT \"" + reply + "\"\r\nOUT \"endTag\"\r\n"));
            // The end tag is cut off: the 1106 bytes read are the 1100 x's plus the six bytes of
            // endTag.
            Assert.Equal(reply, xp.ReadData("endTag"));
        }

        [Fact]
        public void Get1284IDAsksThePrinterAndIsEmptyWhenItIsMissing()
        {
            xp.devicePath = Plug("VID_2D37&PID_0010", "ID1", 3, "MFG:X;CMD:TSPL;MDL:L10;");
            Assert.Equal("MFG:X;CMD:TSPL;MDL:L10;", xp.Get1284ID());

            xp.devicePath = Missing;
            // A path with no device behind it gives an empty string rather than an exception.
            Assert.Equal("", xp.Get1284ID());
        }
    }
}
