using System.Threading;

namespace LMS511
{
    class Program
    {
        static void Main(string[] args)
        {
            Start(args);
            // The reader is a background thread, so the program waits here.
            Thread.Sleep(Timeout.Infinite);
        }

        // host[:port] [angleStart angleEnd minDist maxDist [mirror]]
        public static MainIOObject Start(string[] args)
        {
            var lidar = new MainIOObject();
            if (args.Length >= 5)
            {
                lidar.angleStart = float.Parse(args[1]);
                lidar.angleEnd = float.Parse(args[2]);
                lidar.minDist = float.Parse(args[3]);
                lidar.maxDist = float.Parse(args[4]);
                lidar.mirror = args.Length > 5 && args[5] == "mirror";
            }
            lidar.Start(args[0]);
            return lidar;
        }
    }
}
