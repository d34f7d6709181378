// Stand-in for the media gateway server, which is not rebuilt: it listens on 127.0.0.1 only.
// Usage: MediaGateway CONTROL_PORT MEDIA_PORT [UNITS_XML] [WIDTHxHEIGHT]
using System;
using System.IO;
using System.Threading;

namespace MediaGatewayStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MediaGateway CONTROL_PORT MEDIA_PORT [UNITS_XML] [WIDTHxHEIGHT]");
                return 1;
            }

            string unitsXml = (args.Length > 2) ? args[2] : Path.Combine(AppContext.BaseDirectory, "units.xml");
            string[] size = ((args.Length > 3) ? args[3] : "640x480").Split('x');

            Gateway gateway = new Gateway(int.Parse(args[0]), int.Parse(args[1]), unitsXml, UInt16.Parse(size[0]), UInt16.Parse(size[1]));
            gateway.Start();
            Console.WriteLine("media gateway stand-in on 127.0.0.1: control {0}, media {1}", gateway.ControlPort, gateway.MediaPort);

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
