// Stand-in for the CAD host's Rhino.RhinoApp.InvokeOnUiThread. The host example has no message
// loop: a posted call runs on a pool thread, holding the same gate the host holds while it runs a
// typed command, so it never runs beside a command or another posted call.
using System;
using System.Threading.Tasks;

namespace Rhino
{
    public static partial class RhinoApp
    {
        internal static readonly object UiThread = new object();

        public static void InvokeOnUiThread(Delegate method, params object[] args) =>
            Task.Run(() =>
            {
                lock (UiThread)
                {
                    try { method.DynamicInvoke(args); }
                    catch (Exception ex) { Console.WriteLine("UI thread call threw: " + (ex.InnerException ?? ex)); }
                }
            });
    }
}
