/*
 * Writes messages to standard output, each prefixed with its level: notice, warning or error.
 */
using System;

namespace WordProcessing
{
    static class Log
    {
        public static void notice(string msg)
        {
            Console.WriteLine("[notice] " + msg);
        }

        public static void warning(string msg)
        {
            Console.WriteLine("[warning] " + msg);
        }

        public static void error(string msg)
        {
            Console.WriteLine("[error] " + msg);
        }
    }
}
