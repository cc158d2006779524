// Stand-in for the outside licence library PID.PIDCore, which can't be had.
// It holds no licence: the program runs as the Free edition, and every key is refused.
using System;

namespace PID.PIDCore
{
    /// <summary>The licence values the program reads.</summary>
    public sealed class PIDValues
    {
        /// <summary>The bought edition; 0 is none (the Free edition).</summary>
        public int VersionCode { get; private set; }

        /// <summary>The last day of a time-limited licence.</summary>
        public DateTime LimitDate { get; private set; }

        public bool IsWithTimeLimit()
        {
            return LimitDate != DateTime.MinValue;
        }
    }

    /// <summary>The licence of this PC.</summary>
    public static class GlobalPIDValues
    {
        /// <summary>No key is registered here, so this stays the Free edition.</summary>
        public static PIDValues pidValues = new PIDValues();

        /// <summary>Registers a key. The stand-in has no licence server, so it refuses every key.</summary>
        public static bool Register(string strKey)
        {
            return false;
        }

        /// <summary>Removes the registered key, which leaves the Free edition.</summary>
        public static void Unregister()
        {
            pidValues = new PIDValues();
        }
    }
}
