/*
 * Base of a 2D lidar driver: scan settings, the angle/distance filter, counters, the latest frame's
 * points, and output(), which prints that frame on one line.
 */
using System;
using System.Linq;

namespace LidarController
{
    public class LidarPoint2D
    {
        public float th, d, intensity;
    }

    public class Lidar2DIOObject
    {
        public int ScanAngleSgn;
        public float ScanStartAngle, ScanEndAngle;
        public bool mirror;
        public float angleStart = -180, angleEnd = 180, minDist = 0, maxDist = float.MaxValue;
        public int scanC, frame, ConnectTimes;
        public double interval;
        public LidarPoint2D[] cachedLidar;

        public void output()
        {
            Console.WriteLine($"frame {frame} scans {scanC} {interval:0} ms: " + string.Join(" ", cachedLidar.Select(p => $"{p.th}:{p.d}")));
        }
    }
}
