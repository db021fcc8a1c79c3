using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using 通信模块;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a program of the README (the app in stubs/MauiHost, or stubs/Server) and types into it as
/// a person would.
/// </summary>
sealed class Session : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    int mark;

    public Session(string program, string arguments = "")
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program) + " " + arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    // The output that the last Expect waited through.
    public string Seen { get; private set; }

    public void Do(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
    }

    /// <summary>
    /// Waits until the output after the last text expected shows this text; returns that output.
    /// </summary>
    public string Expect(string text, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            lock (output)
            {
                int at = output.ToString().IndexOf(text, mark, StringComparison.Ordinal);
                if (at >= 0)
                {
                    Seen = output.ToString(mark, at + text.Length - mark);
                    mark = at + text.Length;
                    return Seen;
                }
            }
            Thread.Sleep(50);
        }
        lock (output) throw new Xunit.Sdk.XunitException("not shown: " + text + "\n" + output.ToString(mark, output.Length - mark));
    }

    public bool Ended => process.WaitForExit(5000);

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }
}

/// <summary>
/// Each test has its own data folder (the settings and components), and a server stand-in on a
/// free port that the app's address setting points at.
/// </summary>
public abstract class AppTest : IDisposable
{
    protected readonly string Data = Directory.CreateTempSubdirectory().FullName;
    protected readonly int Port;
    Session server;
    Session app;

    protected AppTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        通信.服务器地址 = "127.0.0.1:" + Port;
    }

    internal Session Server(string arguments = "--account alice:secret1")
    {
        server = new Session("Server.dll", "--port " + Port + " " + arguments);
        server.Expect("listening");
        return server;
    }

    internal Session App()
    {
        app?.Dispose();
        app = new Session("MauiHost.dll");
        app.Expect("11 button: {114}");
        return app;
    }

    // The 4-digit code that the server printed for the phone or e-mail.
    internal static string Code(Session server, string target)
    {
        return server.Expect(" sent to " + target).Split("code ")[^1].Substring(0, 4);
    }

    public void Dispose()
    {
        app?.Dispose();
        server?.Dispose();
        Directory.Delete(Data, true);
    }
}
