/*
 * Parses a host or host:port address and starts a background thread that connects over TCP, sends
 * a fixed request repeatedly and reads each reply up to its 0x03 byte. Replies are split into
 * space-separated hexadecimal fields, turned into filtered angle/distance points and cached before
 * output() runs. Any exception reconnects after one second.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LidarController;

namespace LMS511
{
    class MainIOObject : Lidar2DIOObject
    {
        string _ip;
        
        int _port = 2112;

        public MainIOObject()
        {
            ScanAngleSgn = 1;
            ScanStartAngle = -120.0f;
            ScanEndAngle = 120.0f;
        }
        /// <summary>
        /// With no colon or several colons, only the first piece is used and the port stays 2112.
        /// </summary>
        public void Start(string url)
        {
            var strs = url.Split(':');
            if(strs.Length==2)
                Start(strs[0], Int32.Parse(strs[1]));
            else
                Start(strs[0], 2112);
        }

        public byte[] HexToBytes(string str)
        {
            return str.Split(' ').Select(s => (byte)Convert.ToInt16(s, 16)).ToArray();
        }

        public void Loop()
        {
            var command = HexToBytes("02 73 52 4E 20 4C 4D 44 73 63 61 6E 64 61 74 61 03");

            Console.WriteLine("Start connect to LMS511");
            using TcpClient tc = new TcpClient(_ip, _port);
            short? dcnt_old = null;
            var ns = tc.GetStream();
            var buf = new byte[1024*10];
            var tm = DateTime.Now;

            while (true) {
                ns.Write(command, 0, command.Length);
                var i = ns.Read(buf, 0, buf.Length);
                // A reply can arrive over several reads, so reading continues at offset i until
                // the last byte received is 0x03.
                // A closed peer or a full buffer ends it with an error.
                while (buf[i - 1] != 0x3)
                {
                    var n = ns.Read(buf, i, buf.Length - i);
                    if (n == 0)
                        throw new System.IO.IOException("No 0x03 before the reply ended or filled the buffer");
                    i += n;
                }

                var messages = Encoding.ASCII.GetString(buf, 0, i).Split(' ');
                short dcnt = (short)Convert.ToInt32(messages[8], 16);
                // An unchanged counter means the same scan again, so it is skipped and the request
                // repeated after 1 ms.
                if(dcnt == dcnt_old)
                {
                    Thread.Sleep(1);
                    continue;
                }
                
                // Adding the difference counts scans missed between polls; old 10 and new 13 adds
                // 3.
                // The difference is taken in 16 bits, and the first scan after connecting adds 1.
                scanC += dcnt_old == null ? 1 : (short)(dcnt - dcnt_old);
                dcnt_old = dcnt;
                var angStart = Convert.ToInt32(messages[23], 16) / 10000.0f;
                var resolution = Convert.ToInt32(messages[24], 16) / 10000.0f;
                var count = Convert.ToInt32(messages[25], 16);

                // Mirror negates angles before filtering; angles outside angleStart..angleEnd
                // inclusive, or distances not strictly between minDist and maxDist, are dropped.
                cachedLidar = messages.Skip(26).Take(count).Select( (p, idx) =>
                {
                    // With start -5 and step 0.5, index 4 gives -3.
                    var th = angStart + resolution * idx;
                    return new LidarPoint2D()
                    {
                        th = mirror?-th:th,
                        d = Convert.ToInt32(p, 16),
                        intensity = 0.0f
                    };
                }).Where(pt => pt.th >= angleStart && pt.th <= angleEnd && pt.d>minDist && pt.d<maxDist).ToArray();

                // Milliseconds since the previous new frame, or since connecting for the first.
                interval = (DateTime.Now - tm).TotalMilliseconds;
                tm = DateTime.Now;
                frame++;
                output();
            }
        }
        void Start(string ip, int port = 2112)
        {
            Console.WriteLine("LMS511 on "+ip);
            _ip = ip;
            _port = port;
            new Thread(() =>
            {
                Console.WriteLine("Try LMS511");

                while (true)
                {
                    try
                    {
                        // Counts every attempt, including reconnections.
                        ConnectTimes++;
                        Loop();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"msg:{e.Message}, stack:{e.StackTrace}");
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
