/*
 * Finds USB printers whose IDs carry one of two vendor codes, follows their arrival and removal
 * through WMI, and talks to them through the Win32 device interface. ListPrinter and the insert
 * handler take the same route: GetCurrentDevice turns a PnP device ID into a device path, printer
 * name and port, devicePath is set to that path, and Get1284ID asks the device over it whether it
 * is in boot mode. SendData, ReadData and IOControl each open devicePath again, so they act on
 * whichever printer was listed or inserted last. GetInfomation pairs a SendData command with a
 * ReadData that waits for an end marker.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace Driver.Utility
{
    //设备插拔状态
    public enum XpDeviceStatus
    {
        Online,
        Offline,
        /// <summary>
        /// Set instead of Online when the device's 1284 ID contains CMD:BOOT.
        /// </summary>
        INBOOT
    }

    /// <summary>
    /// One instance keeps both WMI watchers running from construction on, and DeviceList and
    /// devicePath are the state its methods share.
    /// </summary>
    public class XPDevice
    {
        //设备对象列表
        List<ValmeviaDeviceInfo> DeviceList = new List<ValmeviaDeviceInfo>();

        //设备文件名
        public string devicePath = "";

        //当前接入打印机列表       
        public List<ValmeviaDeviceInfo> PrinterList
        {
            // Hands out the live list itself, so callers see later additions and removals, and any
            // change they make alters DeviceList.
            get { return DeviceList; }
        }

        public delegate void XPDeviceEventHandler(ValmeviaDeviceInfo XpDevice);

        /// <summary>
        /// Raised for each device found by ListPrinter or on insertion, with status Online or
        /// INBOOT, before it is added to the list, and on removal with Offline, before the list
        /// entry is removed.
        /// </summary>
        public event XPDeviceEventHandler XpDeviceEvent;

        public delegate void XPDeviceUpdateEventHandler(int per);

        /// <summary>
        /// Receives write progress from SendData as a whole percent, or -1 when the device can't be
        /// opened or a write fails.
        /// </summary>
        public event XPDeviceUpdateEventHandler XpDeviceUpdateEvent;

        //设备监视对象
        private readonly ManagementEventWatcher _insertWatcher;
        private readonly ManagementEventWatcher _removeWatcher;

        //构造方法
        public XPDevice()
        {

            // Both queries poll WMI every 0.2 seconds for creation or deletion of USB
            // controller-to-device links, so a plug or unplug is seen up to that long afterwards.
            var scope = new ManagementScope(@"root\CIMV2");

            var insertQuery = new WqlEventQuery(
                "__InstanceCreationEvent",
                TimeSpan.FromSeconds(0.2),
                "TargetInstance isa 'Win32_USBControllerDevice'");

            var removeQuery = new WqlEventQuery(
                "__InstanceDeletionEvent",
                TimeSpan.FromSeconds(0.2),
                "TargetInstance isa 'Win32_USBControllerDevice'");

            _insertWatcher = new ManagementEventWatcher(scope, insertQuery);
            _insertWatcher.EventArrived += OnUSBInserted;
            // Watching starts as soon as the object is built, so the handlers can run on the
            // watcher's thread before ListPrinter is ever called.
            _insertWatcher.Start();

            _removeWatcher = new ManagementEventWatcher(scope, removeQuery);
            _removeWatcher.EventArrived += OnUSBRemoved;
            _removeWatcher.Start();
        }

        /// <summary>
        /// 枚举当前打印机列表，只要 VID_2D37 和 VID_2D84 的外设设备
        /// </summary>
        public void ListPrinter()
        {
            // The list is built afresh, so a printer listed before or added on insertion is not
            // listed twice.
            DeviceList.Clear();

            // The doubled backslashes reach WQL as an escaped single backslash, so the LIKE
            // patterns match DeviceIDs that begin USB\VID_2D37 or USB\VID_2D84.
            string printerQuery = "Select * From Win32_USBHub Where (DeviceID like \"USB\\\\VID_2D37%\") OR (DeviceID like \"USB\\\\VID_2D84%\")";
            ManagementObjectCollection moc;
            using (var mos = new ManagementObjectSearcher(printerQuery))
            {
                moc = mos.Get();
            }

            foreach (var mo in moc)
            {
                // DeviceID is already in the USB\VID_…&PID_…\serial form that GetCurrentDevice
                // splits.
                var xpDevice = GetCurrentDevice(mo.GetPropertyValue("DeviceID").ToString());

                // devicePath has to be set before Get1284ID, which opens devicePath to query this
                // same device.
                devicePath = xpDevice.DevicePath;

                xpDevice.Status = Get1284ID().Contains("CMD:BOOT") ? XpDeviceStatus.INBOOT : XpDeviceStatus.Online;

                if (XpDeviceEvent != null)
                    XpDeviceEvent(xpDevice);

                DeviceList.Add(xpDevice);
            }
        }

        /// <summary>
        /// USB打印机插入触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUSBInserted(object sender, EventArrivedEventArgs e)
        {
            var o = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (o == null) return;

            if (o.ClassPath.ClassName == "Win32_USBControllerDevice")
            {
                var dependent = o["Dependent"] as string;

                //如果是目标厂商的打印机则加入列表
                if (dependent.Contains("VID_2D37") || dependent.Contains("2D84"))
                {
                    // Split('"')[1] takes the quoted DeviceID out of the WMI object path and
                    // Replace collapses its doubled backslashes, giving the same USB\VID_…\serial
                    // form ListPrinter passes.
                    var xpDevice = GetCurrentDevice(dependent.Split('"')[1].Replace("\\\\", "\\"));

                    devicePath = xpDevice.DevicePath;

                    xpDevice.Status = Get1284ID().Contains("CMD:BOOT") ? XpDeviceStatus.INBOOT : XpDeviceStatus.Online;

                    if (XpDeviceEvent != null)
                        XpDeviceEvent(xpDevice);

                    DeviceList.Add(xpDevice);
                }
            }
        }

        /// <summary>
        /// USB打印机移除触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUSBRemoved(object sender, EventArrivedEventArgs e)
        {
            var o = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (o == null) return;

            if (o.ClassPath.ClassName == "Win32_USBControllerDevice")
            {
                var dependent = o["Dependent"] as string;
                if (dependent.Contains("VID_2D37") || dependent.Contains("2D84"))
                {
                    // devicePath is left unchanged here, and the registry may no longer hold this
                    // device, so the name can come back empty; only the rebuilt DevicePath is used
                    // to find the listed entry.
                    var xpDevice = GetCurrentDevice(dependent.Split('"')[1].Replace("\\\\", "\\"));

                    xpDevice.Status = XpDeviceStatus.Offline;
                    if (XpDeviceEvent != null)
                        XpDeviceEvent(xpDevice);

                    // The entry is matched by DevicePath because the rebuilt object is a new
                    // instance; if nothing matches, the list stays as it is.
                    var currentDevice = DeviceList.FirstOrDefault(d => d.DevicePath == xpDevice.DevicePath);
                    if (currentDevice != null)
                        DeviceList.Remove(currentDevice);
                }
            }
        }

        /// <summary>
        /// 获取当前打印机端口，序列号，产品ID
        /// </summary>
        /// <param name="dependent"></param>
        private static ValmeviaDeviceInfo GetCurrentDevice(string dependent)
        {
            // For USB\VID_2D37&PID_ABCD\XYZ1 the parts are USB, VID_2D37&PID_ABCD and XYZ1; VID is
            // the 4 characters from index 4 (2D37) and PID the 4 from index 13 (ABCD), since
            // VID_xxxx&PID_ is 13 characters long. Fewer than three parts, or a second part
            // shorter than 17 characters, makes this indexing throw.
            var dependents = dependent.Split('\\');

            //取VID ，PID
            string usbid = dependents[1];
            string VID_id = usbid.Substring(4, 4);
            string PID_id = usbid.Substring(13, 4);

            //{28D78FAD-5A12-11D1-AE5B-0000F803A8C2} GUID_CLASS_USBPRINT


            //序列号
            string serialNumber = dependents[2].Replace("\"", "");

            //根据厂商和产品PID以及序列号生成设备路径
            var devicePath = @"\\?\usb#" + usbid + "#" + serialNumber + "#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

            //通过设备路径查找注册表信息
            var path = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\##?#USB#VID_" + VID_id + @"&PID_" + PID_id + @"#" + serialNumber + @"#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\#\Device Parameters";
            // OpenSubKey returns null when this interface key for the device is absent.
            var registryKey = Registry.LocalMachine.OpenSubKey(path);

            // A missing key or value gives an empty name and a port without a number.
            //获取打印机名称
            var name = Convert.ToString(registryKey?.GetValue("Port Description"));
            //获取端口
            var usbPortName = string.Format("USB{0:D3}", registryKey?.GetValue("Port Number"));

            if (registryKey != null)
                registryKey.Close();

            return new ValmeviaDeviceInfo
            {
                DevicePath = devicePath,
                PID = PID_id,
                VenderID = VID_id,
                SerialNo = serialNumber,
                PrinterName = name,
                UsbPortName = usbPortName
            };
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendData(byte[] data)
        {
            var flag = false;

            int bytesWritten = 0, wPos = 0;
            // A handle is opened for each call and closed before returning, so none is kept
            // between sends.
            IntPtr hFile = Win32API.CreateFile(devicePath,
                     System.IO.FileAccess.ReadWrite,
                     System.IO.FileShare.ReadWrite,
                     IntPtr.Zero,
                    System.IO.FileMode.Open,
                    Win32API.EFileAttributes.Device,
                    IntPtr.Zero);

            if (hFile != Win32API.INVALID_HANDLE_VALUE)
            {
                int writeUnit = 2048; //为了连接低端打印机,驱动程序预设的粗略大小 不超过4096
                var bytes = new byte[writeUnit];
                var tempPos = 0;

                while (wPos < data.Length)
                {
                    // Only the last chunk is shortened: for 5000 bytes the writes are 2048, 2048
                    // and 904, and progress reports 40, 81 and 100.
                    if (tempPos + writeUnit > data.Length)
                        writeUnit = data.Length - tempPos;

                    Array.Copy(data, tempPos, bytes, 0, writeUnit);

                    if (Win32API.WriteFile(hFile, bytes, writeUnit, out bytesWritten, IntPtr.Zero))
                    {
                        wPos += bytesWritten;
                        // After a short write the next chunk starts at the first unwritten byte,
                        // so no byte is skipped or sent twice.
                        tempPos = wPos;

                        if (XpDeviceUpdateEvent != null)
                            XpDeviceUpdateEvent(wPos * 100 / data.Length);
                    }
                    else
                    {
                        if (XpDeviceUpdateEvent != null)
                            XpDeviceUpdateEvent(-1);

                        break;
                    }
                }

                // Empty data skips the loop and still counts as success once the device has
                // opened.
                flag = wPos >= data.Length;

                Win32API.CloseHandle(hFile);
            }
            // A printer that can't be opened is reported as a failed write, with -1.
            else if (XpDeviceUpdateEvent != null)
                XpDeviceUpdateEvent(-1);

            return flag;
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="endTag"></param>
        /// <returns></returns>
        public string ReadData(string endTag)
        {
            var dest = "";

            const int maxPacket = 1024;

            var readBuff = new byte[maxPacket];

            int readBytes = 0;

            // Opened for overlapped I/O so that each read can be abandoned after a timeout instead
            // of blocking.
            IntPtr hFile = Win32API.CreateFile(devicePath,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.ReadWrite,
                    IntPtr.Zero,
                    System.IO.FileMode.Open,
                    Win32API.EFileAttributes.Device | Win32API.EFileAttributes.Overlapped,
                    IntPtr.Zero);

            // If the device can't be opened, nothing is read and an empty string is returned.
            if (hFile != Win32API.INVALID_HANDLE_VALUE)
            {
                // readBuff stays pinned while the driver may still write into it.
                var pinnedBuff = System.Runtime.InteropServices.GCHandle.Alloc(readBuff, System.Runtime.InteropServices.GCHandleType.Pinned);
                var o = new System.Threading.NativeOverlapped();
                // Auto-reset, initially unsignalled event that is set when the pending read
                // completes; WaitForSingleObject waits on it.
                o.EventHandle = Win32API.CreateEvent(IntPtr.Zero, false, false, null);

                do
                {
                    // The return value is not checked; whether the read finished is judged by
                    // waiting on the event instead.
                    Win32API.ReadFile(hFile, readBuff, maxPacket, out readBytes, ref o);

                    // A non-zero result means the 2-second wait timed out or failed. The pending
                    // read is then cancelled, and waited for until the driver has let go of readBuff
                    // and o, and the loop stops and returns whatever has arrived, with or without
                    // endTag.
                    if (Win32API.WaitForSingleObject(o.EventHandle, 2000) != 0)
                    {
                        Win32API.CancelIo(hFile);
                        Win32API.GetOverlappedResult(hFile, ref o, out readBytes, true);
                        break;
                    }

                    // Only the bytes this read brought are taken; the rest of readBuff is left over
                    // from earlier reads.
                    Win32API.GetOverlappedResult(hFile, ref o, out readBytes, false);
                    // Trim works on each chunk, so spaces or line breaks that fall at a chunk
                    // boundary are lost.
                    dest += Encoding.ASCII.GetString(readBuff, 0, readBytes).Trim();

                } while (!dest.Contains(endTag));

                // Every occurrence of endTag is removed, including any that appears inside the
                // reply itself.
                dest = dest.Replace(endTag, "");

                Win32API.CloseHandle(hFile);
                Win32API.CloseHandle(o.EventHandle);
                pinnedBuff.Free();
            }

            // NUL bytes in the reply are stripped here.
            return dest.Replace("\0", "");
        }

        /// <summary>
        /// Each of these four getters sends one query and waits for its reply, up to 2 seconds for
        /// each read.
        /// </summary>
        public string GetModelName()
        {
            return GetInfomation("MODEL");
        }

        public string GetVersion()
        {
            return GetInfomation("VERSION");
        }

        public string GetCheckSum()
        {
            return GetInfomation("CHECKSUM");
        }

        public string GetSerial()
        {
            return GetInfomation("SERIAL");
        }

        public string GetInfomation(string key)
        {
            var dest = "";
            // The printer is told to output the requested setting and then the literal text
            // endTag, which ReadData uses as its stop marker.
            var endCommand = "endTag";
            var cmd = string.Format("OUT GETSETTING$(\"SYSTEM\",\"INFORMATION\",\"{0}\")\r\nOUT \"{1}\"\r\n\r\n", key, endCommand);

            // A failed send skips the read, so the result is an empty string.
            if (SendData(Encoding.ASCII.GetBytes(cmd)))
                dest = ReadData(endCommand);

            return dest.Trim();
        }

        /// <summary>
        /// 设备控制
        /// </summary>
        /// <param name="VenderCommand"></param>
        /// <param name="cmdData"></param>
        /// <param name="DataOut"></param>
        /// <returns></returns>
        private bool IOControl(uint VenderCommand, byte[] cmdData, ref byte[] DataOut)
        {
            var flag = false;

            IntPtr hFile = Win32API.CreateFile(devicePath,
                     System.IO.FileAccess.ReadWrite,
                     System.IO.FileShare.ReadWrite,
                     IntPtr.Zero,
                     System.IO.FileMode.Open,
                     Win32API.EFileAttributes.Device,
                     IntPtr.Zero);

            if (hFile != Win32API.INVALID_HANDLE_VALUE)
            {
                uint lpBytesReturned;
                // lpBytesReturned is not passed back, so callers get the whole DataOut buffer
                // however much of it the driver filled.
                flag = Win32API.DeviceIoControl(hFile,
                             VenderCommand,
                             cmdData,
                             cmdData.Length,
                             DataOut,
                             DataOut.Length,
                             out lpBytesReturned,
                             IntPtr.Zero);

                Win32API.CloseHandle(hFile);
            }

            return flag;
        }

        /// <summary>
        /// 取得设备1284标识
        /// </summary>
        /// <returns></returns>
        public string Get1284ID()
        {
            var dest = "";
            var bytesOut = new byte[128];

            // The GET_1284_ID function is turned into a control code by Win32API, and the call
            // uses a 3-byte zeroed input and a 128-byte output buffer.
            var controlCode = Win32API.IOCTL_COMMAND(Win32API.IOCTL_USBPRINT_COMMAND.GET_1284_ID);

            if (IOControl(controlCode, new byte[3], ref bytesOut))
                dest = Encoding.ASCII.GetString(bytesOut);

            // The whole 128-byte buffer is decoded and its NULs stripped, so unused zero bytes
            // don't show; a failed call yields an empty string, which ListPrinter and the insert
            // handler treat as Online.
            return dest.Replace("\0", "");
        }
    }

}
