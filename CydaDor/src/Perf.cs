/*
 * Timing stub: On is false and Time returns a Scope whose Dispose does nothing.
 */
using System;

namespace CydaDor
{
    public static class Perf
    {
        public const bool On = false;
        public static Scope Time(string name) { return new Scope(); }
        public struct Scope : IDisposable { public void Dispose() { } }
    }
}
