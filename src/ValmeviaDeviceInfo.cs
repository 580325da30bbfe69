/*
 * Plain data for one USB printer: its device path, IDs, serial number, name, port and status.
 */
namespace Driver.Utility
{
    //打印机设备信息
    public class ValmeviaDeviceInfo
    {
        //设备文件名
        public string DevicePath { get; set; }

        public string PID { get; set; }

        /// <summary>
        /// Hex digits without the VID_ prefix, such as 2D37.
        /// </summary>
        public string VenderID { get; set; }

        public string SerialNo { get; set; }

        //打印机名称
        public string PrinterName { get; set; }

        //端口，如 USB003
        public string UsbPortName { get; set; }

        public XpDeviceStatus Status { get; set; }
    }
}
