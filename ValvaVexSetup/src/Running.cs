/*
 * Asks a running ValvaVex to quit before its files are replaced or removed: the app holds the
 * mutex Places.MutexName while it runs and reads lines from the pipe Places.PipeName, where
 * "quit" makes it exit. The file itself decides: still busy after about five seconds means the
 * player has to close the app.
 */
using System.IO;
using System.IO.Pipes;

namespace ValvaVexSetup;

/// <summary>Открытый ValvaVex: попросить выйти и дождаться, пока отпустит exe.</summary>
internal static class Running
{
    public static void Close(string exe, bool install, string button)
    {
        if (!Mutex.TryOpenExisting(Places.MutexName, out var mutex)) return;
        mutex.Dispose();
        try
        {
            using var pipe = new NamedPipeClientStream(".", Places.PipeName, PipeDirection.Out);
            pipe.Connect(1000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine("quit");
        }
        catch
        {
            // Не ответил — решает только то, держит ли он ещё файл.
        }
        for (var waited = 0; Files.Busy(exe); waited += 200)
        {
            if (waited >= 5000) throw Texts.InUse(install, button);
            Thread.Sleep(200);
        }
    }
}
