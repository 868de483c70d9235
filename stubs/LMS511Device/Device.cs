/*
 * Stand-in for the LMS511 laser scanner, a device these machines lack. Listens on 127.0.0.1 and
 * answers each request ending in 0x03 with one LMDscandata telegram of the given start angle, step
 * and distances; the scan counter advances one step every 40 ms.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LMS511Device
{
    public class Device
    {
        readonly string _data;
        readonly DateTime _start = DateTime.Now;

        public Device(double startAngle, double step, int[] distances)
        {
            _data = $"{(int)Math.Round(startAngle * 10000):X} {(int)Math.Round(step * 10000):X} {distances.Length:X} "
                + string.Join(" ", distances.Select(d => d.ToString("X")));
        }

        public void Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    // A client that goes away ends only its own thread.
                    new Thread(() => { try { Serve(client); } catch (IOException) { } }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using var ns = client.GetStream();
            int b;
            while ((b = ns.ReadByte()) >= 0)
            {
                if (b != 0x03)
                    continue;
                var counter = (int)((DateTime.Now - _start).TotalMilliseconds / 40) + 1;
                var telegram = Encoding.ASCII.GetBytes($"\x02sRA LMDscandata 1 1 89A27F 0 0 {counter:X} {counter:X} "
                    + $"0 0 0 0 0 0 0 1388 168 0 1 DIST1 3F800000 00000000 {_data} 0 0 0 0 0 0\x03");
                ns.Write(telegram, 0, telegram.Length);
            }
        }

        // port startAngle step distance...
        static void Main(string[] args)
        {
            new Device(double.Parse(args[1]), double.Parse(args[2]), args.Skip(3).Select(int.Parse).ToArray())
                .Listen(int.Parse(args[0]));
            Console.WriteLine("LMS511 stand-in on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
