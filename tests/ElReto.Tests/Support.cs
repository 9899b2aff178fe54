using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the game on the engine stand-in the way the Player does, with a fixed frame time, and
/// starts the backend stand-in or a second Player as processes when a test needs one.
/// </summary>
public abstract class GameTest : IDisposable
{
    public const float Frame = 1f / 30f;
    protected readonly List<string> Log = new List<string>();
    private readonly List<Process> processes = new List<Process>();

    protected GameTest()
    {
        Application.logMessageReceived += Record;
        PlayerLoop.Reset();
        ServerRoomGate.RoomId = 0;
        ServerRoomGate.MatchSize = 0;
        ServerRoomGate.GameId = "semaforo";
        ServerRoomGate.LocalTicket = string.Empty;
        ServerRoomGate.LocalUsername = string.Empty;
        BackendConfig.SetBaseUrl(null);
        UnityEngine.Random.InitState(7);
    }

    public virtual void Dispose()
    {
        PlayerLoop.Reset();
        Application.logMessageReceived -= Record;
        Environment.SetEnvironmentVariable("ELRETO_MATCH_KEY", null);
        foreach (Process process in processes)
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.WaitForExit();
        }
    }

    private void Record(string text, string stackTrace, LogType type)
    {
        lock (Log)
        {
            Log.Add(text);
        }
    }

    protected bool Logged(string text)
    {
        lock (Log)
        {
            return Log.Exists(line => line.Contains(text));
        }
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            PlayerLoop.Step(Frame);
        }
    }

    protected static void Seconds(float seconds)
    {
        Frames(Mathf.CeilToInt(seconds / Frame));
    }

    /// <summary>Steps frames until the condition holds; fails after maxSeconds of game time.</summary>
    protected static void Until(Func<bool> condition, float maxSeconds = 30f, bool realTime = false)
    {
        for (float t = 0f; t < maxSeconds; t += Frame)
        {
            if (condition())
            {
                return;
            }
            PlayerLoop.Step(Frame);
            if (realTime)
            {
                // About three game seconds a real second, so other processes keep up.
                Thread.Sleep(10);
            }
        }
        Assert.True(condition(), "condition not reached in " + maxSeconds + " s");
    }

    /// <summary>Presses an IMGUI button drawn last frame; the press acts in the next frame's OnGUI, the one after draws its result.</summary>
    protected static void PressGui(string label)
    {
        Assert.Contains(GUI.LastFrame, e => e.Text == label && e.Kind.EndsWith("Button"));
        GUI.PressButton(label);
        Frames(2);
    }

    protected static bool GuiShows(string text)
    {
        return GUI.LastFrame.Any(e => e.Text == text);
    }

    protected static Button UiButton(string label)
    {
        return UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == label);
    }

    protected static bool UiShows(string text)
    {
        return UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text == text);
    }

    protected static void ClickUi(string label)
    {
        Button button = UiButton(label);
        Assert.True(button != null, "no button " + label);
        button.onClick.Invoke();
        Frames(1);
    }

    protected static string RepoPath(string relative)
    {
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ElReto.sln")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, relative);
    }

    protected static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected Process StartProcess(string dll, string arguments, StringWriter output)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        Process process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { lock (output) { output.WriteLine(e.Data); } };
        process.ErrorDataReceived += (s, e) => { lock (output) { output.WriteLine(e.Data); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        processes.Add(process);
        return process;
    }

    /// <summary>Starts the Player as its own process, with its commands piped in.</summary>
    protected Process StartPlayer(string arguments, StringWriter output, params string[] commands)
    {
        Process player = StartProcess(Path.Combine(AppContext.BaseDirectory, "Player.dll"), arguments, output);
        foreach (string command in commands)
        {
            player.StandardInput.WriteLine(command);
        }
        player.StandardInput.Flush();
        return player;
    }

    /// <summary>Waits for a process to end, its output read to the last line, and gives its exit code.</summary>
    protected static int ExitCode(Process process)
    {
        Assert.True(process.WaitForExit(60000));
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>All a process has printed so far.</summary>
    protected static string Text(StringWriter output)
    {
        lock (output)
        {
            return output.ToString();
        }
    }

    protected static bool Printed(StringWriter output, string text)
    {
        return Text(output).Contains(text);
    }

    /// <summary>Waits in real time, without stepping frames, until a process has printed the text.</summary>
    protected static void WaitForOutput(StringWriter output, string text, float maxSeconds = 60f)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!Printed(output, text) && clock.Elapsed.TotalSeconds < maxSeconds)
        {
            Thread.Sleep(50);
        }
        Assert.True(Printed(output, text), "not printed: " + text + "\n" + output);
    }

    /// <summary>Starts the backend stand-in on a free loopback port and points BackendConfig at it.</summary>
    protected string StartBackend(StringWriter output = null)
    {
        string configuration = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        string dll = RepoPath($"stubs/Backend/bin/{configuration}/net10.0/Backend.dll");
        string url = "http://127.0.0.1:" + FreePort();
        StartProcess(dll, "--urls " + url, output ?? new StringWriter());
        using (HttpClient client = new HttpClient())
        {
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    client.GetAsync(url + "/api/rooms/1").Wait();
                    break;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(50);
                }
            }
        }
        BackendConfig.SetBaseUrl(url);
        return url;
    }

    protected static string Get(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            return client.GetStringAsync(url).Result;
        }
    }
}
