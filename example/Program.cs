using System;
using System.IO;
using Driver.Utility;

namespace Example
{
    // What a printer tool does with XPDevice: lists the printers with their settings, sends a
    // file to the current printer when it is given one, then shows printers coming and going.
    class Program
    {
        static void Main(string[] args)
        {
            var xp = new XPDevice();
            xp.XpDeviceEvent += d => Console.WriteLine("{0}: {1} on {2}, serial {3}", d.Status, d.PrinterName, d.UsbPortName, d.SerialNo);
            xp.XpDeviceUpdateEvent += per => Console.WriteLine("sent {0}%", per);

            xp.ListPrinter();
            foreach (var printer in xp.PrinterList.ToArray())
            {
                xp.devicePath = printer.DevicePath;
                Console.WriteLine("{0}: model {1}, version {2}, checksum {3}, serial {4}, 1284 ID {5}", printer.PrinterName,
                    xp.GetModelName(), xp.GetVersion(), xp.GetCheckSum(), xp.GetSerial(), xp.Get1284ID());
            }

            if (args.Length > 0)
                Console.WriteLine("SendData: {0}", xp.SendData(File.ReadAllBytes(args[0])));

            Console.WriteLine("Waiting for printers to be plugged in or out; Enter ends.");
            Console.ReadLine();
        }
    }
}
