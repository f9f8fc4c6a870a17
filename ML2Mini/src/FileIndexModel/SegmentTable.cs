using System.Collections.Generic;

namespace FileIndexModel
{
    /// <summary>
    /// The memory spans to read or write, in order.
    /// </summary>
    class SegmentTable
    {
        public struct Segment
        {
            public uint Start;
            public uint Length;
        }

        public List<Segment> Segments = new List<Segment>();
    }
}
