/*
 * Drives the assistant chat in a headless window against two programs built beside the tests: a
 * model service reached over HTTP and an agent command-line program. Stub finds a program's build
 * output from the solution root and the test's own build configuration, and OpenChat opens the
 * window and its chat. Until pumps the UI dispatcher until a condition holds, failing after 60
 * seconds. Each test changes process-wide environment variables or CliOverride and restores them
 * in finally.
 */
using System.Diagnostics;
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The assistant's chat in the window, run against the stand-ins of the model service and the agent
/// program (stubs/ModelService, stubs/AgentCli), which the test project builds.
public class AssistantStandInTests
{
    static string Stub(string name)
    {
        // The tests run from bin/<config>/net10.0, so the parent's name is the configuration, such
        // as Debug, used to find the program built the same way.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        string config = d.Parent!.Name;
        while (!File.Exists(Path.Combine(d.FullName, "Dalmerix.slnx"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs", name, "bin", config, "net10.0", name);
    }

    static MainWindow OpenChat()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        w.OpenAssistChat();
        return w;
    }

    static IEnumerable<string> Texts(MainWindow w) => w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    static void Until(MainWindow w, Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "no answer: " + string.Join(" | ", Texts(w)));
            // Queued UI work only runs when pumped here, so replies would never appear without
            // this.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void A_chat_request_goes_to_the_model_service_and_its_steps_draw_and_a_wrong_reply_shows_as_an_error()
    {
        // Binding port 0 lets the system choose a free port; the listener stops at once so the
        // service can take that port.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The service gets only the port number, the text after the last colon.
        using var service = Process.Start(new ProcessStartInfo(Stub("ModelService"), url[(url.LastIndexOf(':') + 1)..]) { RedirectStandardOutput = true })!;
        // Blocks until the service prints its first line, so no request goes out before it
        // listens.
        service.StandardOutput.ReadLine();   // listening
        var old = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL"), Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"), AssistantGallebex.CliOverride);
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", url);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "any-key-the-stand-in-takes");
        AssistantGallebex.CliOverride = "";
        try
        {
            var w = OpenChat();
            w.ChatSubmit("CIRCLE 0,0 300");
            Button run = null;
            // The visual tree is searched again on each pass because the button named chatrun
            // appears only after the reply.
            Until(w, () => (run = w.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "chatrun")) != null);
            run.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Until(w, () => w.Doc.Entities.OfType<Circle>().Any());
            var c = w.Doc.Entities.OfType<Circle>().Single();
            Assert.Equal((0.0, 0.0, 300.0), (c.Center.X, c.Center.Y, c.Radius));
            // A service that answers the wrong path: the program says so in its own words.
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", url + "/wrong");
            w.ChatSubmit("CIRCLE 0,0 500");
            Until(w, () => Texts(w).Any(t => t.StartsWith("Gallebex báo lỗi: ")));
            w.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", old.Item1);
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", old.Item2);
            AssistantGallebex.CliOverride = old.Item3;
            // Kill ends the service process even when an assertion failed.
            service.Kill();
        }
    }

    [AvaloniaFact]
    public void A_chat_message_in_agent_mode_reaches_the_mcp_server_draws_and_its_row_names_the_tool()
    {
        var old = AssistantGallebex.CliOverride;
        // The first test clears CliOverride and talks to the service through the environment
        // variables; this test points it at the agent program instead.
        AssistantGallebex.CliOverride = Stub("AgentCli");
        try
        {
            var w = OpenChat();
            w.ChatSubmit("CIRCLE 0,0 300");
            // The wait ends only when both the tool row and the circle are shown.
            Until(w, () => Texts(w).Any(t => t.StartsWith("▸ lorlefen_command  CIRCLE 0,0 300")) && w.Doc.Entities.OfType<Circle>().Any());
            Assert.Equal(300, w.Doc.Entities.OfType<Circle>().Single().Radius);
            w.Close();
        }
        finally { AssistantGallebex.CliOverride = old; }
    }
}
