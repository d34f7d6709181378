/*
 * Forwards a plain or formatted message unchanged to the System.Diagnostics.Debug trace listeners.
 */
using System;

namespace Common
{
    public static class DebugHelper
    {
        public static void WriteLine(String message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        public static void WriteLine(String format, params Object[] args)
        {
            System.Diagnostics.Debug.WriteLine(format, args);
        }
    }
}
