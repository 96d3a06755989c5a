using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace SecureConnect.Services;

/// <summary>
/// One app instance per Windows session. Launching the app while SecureDesk is already
/// running forwards the request (a file path) to the running instance over a named pipe.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// Appending the user name gives each user their own mutex and pipe names.
    /// </summary>
    private static readonly string Id = "ALTALIXSecureDesk." + Environment.UserName;
    private static Mutex? _mutex;
    // Held for the process lifetime so other processes can see the app is running.
    private static Mutex? _runningMutex;

    /// <summary>True if this is the first instance (keeps the mutex for the process lifetime).</summary>
    public static bool Claim()
    {
        // The local mutex is scoped to this Windows session; created is false when another
        // instance already owns it.
        _mutex = new Mutex(true, "Local\\" + Id, out var created);
        // This mutex is never taken; its name only has to exist for others to see the app is
        // running.
        _runningMutex ??= new Mutex(false, "ALTALIXSecureDesk.Running");
        return created;
    }

    /// <summary>Send a file path to the running instance. False if no instance is listening.</summary>
    public static bool Forward(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits at most three seconds for the running instance; on timeout or any error
            // Forward returns false.
            pipe.Connect(3000);
            using var w = new StreamWriter(pipe) { AutoFlush = true };
            // A null path is sent as an empty line so the listener always gets one message.
            w.WriteLine(path ?? "");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Listens for path messages; must be called once by the first instance.</summary>
    public static void Listen(Action<string> onMessage)
    {
        var t = new Thread(() =>
        {
            // One pipe instance serves one message; a new pipe is made for each client, so
            // launches are handled one at a time.
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Id, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    using var r = new StreamReader(pipe);
                    var path = r.ReadLine() ?? "";
                    onMessage(path.Trim());
                }
                catch (Exception ex)
                {
                    AppLog.Write("Single-instance pipe: " + ex.Message);
                    // The short pause keeps a repeating pipe error from spinning the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "SingleInstanceListener" };
        t.Start();
    }
}
