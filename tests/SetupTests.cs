using System.Diagnostics;
using System.Net;
using Xunit;

// Runs the built setup with mono, as a user does, against an HttpListener at the packed URL.
public class SetupTests {
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    private static readonly string[] Package = File.ReadAllLines(Root + "src/ObvarelPackage");
    private static readonly byte[] Installer = File.ReadAllBytes(Root + "stubs/out/Obvarel-setup.exe");

    // Answers with body; with hold it then keeps the connection open, so the setup has to fail
    // from what it has read so far.
    private static Action<HttpListenerContext> Serve(byte[] body, bool chunked = false, bool hold = false, long length = -1) => context => {
        context.Response.SendChunked = chunked;
        if (!chunked) context.Response.ContentLength64 = length < 0 ? body.Length : length;
        context.Response.OutputStream.Write(body);
        if (hold) Thread.Sleep(90000);
    };

    // Runs the setup while the listener answers each request with serve and user acts on the
    // window; returns its exit code once it has left no ObvarelSetup-* folder behind.
    private static int Run(Action<HttpListenerContext> serve, string args = "", string installerExit = null, Func<bool> user = null) {
        string temp = Directory.CreateTempSubdirectory().FullName;
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add(new Uri(new Uri(Package[0]), "/").ToString());
        listener.Start();
        Task.Run(async () => {
            while (true) {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => {
                    try {
                        serve(context);
                        context.Response.Close();
                    } catch (Exception) {
                    }
                });
            }
        });
        ProcessStartInfo start = new ProcessStartInfo("mono") { ArgumentList = { Root + "src/bin/Debug/net48/Obvarel_0.3.60_online_setup.exe" } };
        if (args != "") start.ArgumentList.Add(args);
        start.Environment["TMPDIR"] = temp;
        start.Environment["OBVAREL_INSTALLER_EXIT"] = installerExit;
        using Process setup = Process.Start(start);
        bool acted = user == null || user();
        bool exited = setup.WaitForExit(60000);
        if (!exited) Process.GetProcessById(setup.Id).Kill(true);
        Assert.True(acted, "a window was not found");
        Assert.True(exited, "the setup did not end");
        Assert.Empty(Directory.GetFileSystemEntries(temp));
        Directory.Delete(temp);
        return setup.ExitCode;
    }

    // Waits for an X window whose name matches pattern, then runs the given xdotool commands on it.
    private static bool Xdotool(string pattern, params string[] commands) {
        ProcessStartInfo start = new ProcessStartInfo("xdotool") { ArgumentList = { "search", "--sync", "--name", pattern } };
        foreach (string command in commands) start.ArgumentList.Add(command);
        using Process xdotool = Process.Start(start);
        if (xdotool.WaitForExit(30000)) return xdotool.ExitCode == 0;
        xdotool.Kill();
        return false;
    }

    private static bool Click(string pattern) => Xdotool(pattern, "mousemove", "--window", "%1", "5", "5", "click", "1");

    [Fact]
    public void VerifyOnlyAcceptsThePublishedInstaller() {
        // The installer is told to fail, so a run that started it would not give 0.
        Assert.Equal(0, Run(Serve(Installer), "/verify-only", installerExit: "3"));
    }

    [Fact]
    public void DownloadsThatBreakTheRulesFail() {
        byte[] other = (byte[])Installer.Clone();
        other[other.Length / 2] ^= 1;
        byte[] longer = Installer.Append((byte)0).ToArray();
        Action<HttpListenerContext>[] cases = {
            Serve(other),
            Serve(Installer[..1], hold: true, length: longer.Length),
            Serve(longer, chunked: true, hold: true),
            Serve(Installer[..^1], chunked: true),
            context => {
                context.Response.StatusCode = 404;
                Serve(Installer[..1], chunked: true, hold: true)(context);
            },
            context => {
                if (context.Request.Url.AbsolutePath == "/moved") Serve(Installer)(context);
                else context.Response.Redirect("/moved");
            },
        };
        foreach (Action<HttpListenerContext> serve in cases)
            Assert.Equal(2, Run(serve, "/verify-only"));
    }

    [Fact]
    public void InstallGivesTheInstallersOutcome() {
        Assert.Equal(0, Run(Serve(Installer), installerExit: "0"));
        Assert.Equal(1, Run(Serve(Installer), installerExit: "1"));
    }

    [Fact]
    public void InstallerFailureIsReportedInADialog() {
        Assert.Equal(2, Run(Serve(Installer), installerExit: "3", user: () => Click("^OK$")));
    }

    [Fact]
    public void CancelDuringTheDownloadEndsTheSetup() {
        Action<HttpListenerContext> trickle = context => {
            context.Response.ContentLength64 = Installer.Length;
            for (int at = 0; at < Installer.Length; at += 16) {
                context.Response.OutputStream.Write(Installer, at, Math.Min(16, Installer.Length - at));
                Thread.Sleep(100);
            }
        };
        // Mono sets the WM_NAME of "Anulează" to its UTF-8 bytes read as Latin-1, so "ă" is left out.
        Assert.Equal(1, Run(trickle, user: () => Xdotool("^" + Package[3] + "$") && Click("^Anulea")));
    }
}
