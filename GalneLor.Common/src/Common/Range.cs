/*
 * Stores start and end fixed at construction; length is set separately and never computed from
 * them.
 */
using System;

namespace GalneLor.Common
{
    public class Range
    {
        public long start { get; private set; }
        public long end { get; private set; }
        public int length { get; set; }

        public Range(long start, long end)
        {
            this.start = start;
            this.end = end;
        }

        public override string ToString()
        {
            return "start=" + start + " end=" + end;
        }
    }
}
