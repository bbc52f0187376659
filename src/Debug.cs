/*
 * Console logger that stamps each message with short date and time, then formats in arguments.
 */
using System;

namespace TBotTimeManagment
{
    public class Debug
    {
        public static void Print(string msg, params object[] args)
        {
            Console.WriteLine(string.Format("[" + DateTime.Now.ToShortDateString() + "-" + DateTime.Now.ToShortTimeString() + "] -> " + msg, args));
        }
    }
}
