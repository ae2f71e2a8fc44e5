/*
 * A per-user named pipe lets a later launch hand file paths to an already running instance.
 * SendToRunning sends newline-joined full paths as UTF-8, returning false if no server connects
 * within 400 ms; StartServer's background thread serves one client at a time and passes the
 * non-empty paths to the callback.
 */
using System.IO.Pipes;
using System.Text;

namespace Dalmerix.Studio;

internal static class SingleInstance
{
    internal static readonly string PipeName = "Lorlefen_mo_"
        + new string((Environment.UserName ?? "u").Where(char.IsLetterOrDigit).ToArray());

    internal static bool SendToRunning(string[] files)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            c.Connect(400);
            // Full paths keep relative arguments tied to the sender's working directory.
            var payload = Encoding.UTF8.GetBytes(string.Join("\n", files.Select(Path.GetFullPath)));
            c.Write(payload, 0, payload.Length); c.Flush();
            return true;
        }
        catch { return false; }
    }

    internal static void StartServer(Action<string[]> onFiles)
    {
        new Thread(() =>
        {
            while (true)
            {
                NamedPipeServerStream s;
                // An IOException (for example, the single instance already taken) ends the thread;
                // other errors retry after 500 ms.
                try { s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1); }
                catch (IOException) { return; }
                catch (Exception) { Thread.Sleep(500); continue; }
                try
                {
                    s.WaitForConnection();
                    using var ms = new MemoryStream();
                    // Reads until the client closes its end.
                    s.CopyTo(ms);
                    var txt = Encoding.UTF8.GetString(ms.ToArray());
                    var files = txt.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    if (files.Length > 0) onFiles(files);
                }
                catch (Exception) { }
                finally { s.Dispose(); }
            }
        })
        { IsBackground = true, Name = "Lorlefen pipe" }.Start();
    }
}
