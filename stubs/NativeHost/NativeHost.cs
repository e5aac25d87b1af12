// Stand-in for the native host service binaries (PcHostBroker.exe and PcHostTransport.exe in the
// payload): the real ones are Windows services that serve the remote screen; this one only waits.
using System.Threading;

static class NativeHost {
    static void Main() { Thread.Sleep(Timeout.Infinite); }
}
