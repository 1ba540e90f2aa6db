using System;

namespace ixvarel
{
    public static class Diagnostics
    {
        /// <summary>
        /// Throws when the condition the caller relies on does not hold.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException("Assertion failed: " + message);
        }
    }
}
