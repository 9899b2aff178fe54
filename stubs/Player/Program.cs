// Stand-in for the Unity player: loads a scene by name, runs the frame loop in real time (about
// 30 frames a second), passes its arguments through to the game, prints Debug lines and reads
// typed commands from standard input while the frames run. Application.Quit(code) ends it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    private const float FrameSeconds = 1f / 30f;
    /// <summary>
    /// After an input command two frames run before the next one: the frame that takes the input and
    /// the frame that draws its result, so two taps never share a frame and a click sees the new screen.
    /// The first command waits as long, for the scene's first screen.
    /// </summary>
    private const float InputCommand = FrameSeconds * 1.5f;

    public static int Main(string[] args)
    {
        string sceneName = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : "Semaforo";
        bool legacyUi = Array.IndexOf(args, "--legacy-ui") >= 0;
        string backendUrl = DedicatedServerBootstrap.GetArg("-backendUrl", null);
        if (!string.IsNullOrEmpty(backendUrl))
        {
            BackendConfig.SetBaseUrl(backendUrl);
        }

        ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Enqueue(line);
            }
        });
        reader.IsBackground = true;
        reader.Start();

        Scenes.Load(sceneName, legacyUi);

        Stopwatch clock = Stopwatch.StartNew();
        double lastFrame = 0.0;
        double commandsResumeAt = InputCommand;
        while (PlayerLoop.QuitCode == null)
        {
            double now = clock.Elapsed.TotalSeconds;
            PlayerLoop.Step((float)(now - lastFrame));
            lastFrame = now;

            while (now >= commandsResumeAt && commands.TryDequeue(out string command))
            {
                float wait = Run(command.Trim());
                if (wait < 0f)
                {
                    return 0;
                }
                commandsResumeAt = now + wait;
            }

            double sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
        }
        return PlayerLoop.QuitCode.Value;
    }

    /// <summary>Runs one command; returns the seconds to wait before the next, or -1 to quit.</summary>
    private static float Run(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return 0f;
        }
        string rest = command.Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "key":
                InputState.Press(ParseKey(rest));
                return InputCommand;
            case "hold":
                InputState.Hold(ParseKey(words[1]), Seconds(words[2]));
                return InputCommand;
            case "click":
                Click(rest);
                return InputCommand;
            case "hold-click":
                GUI.HoldButton(rest.Substring(0, rest.LastIndexOf(' ')), Seconds(words[words.Length - 1]));
                return InputCommand;
            case "type":
                TypeInto(rest.Substring(0, rest.LastIndexOf(' ')), words[words.Length - 1]);
                return InputCommand;
            case "ticket":
                ServerRoomGate.RoomId = long.Parse(words[1], CultureInfo.InvariantCulture);
                ServerRoomGate.LocalTicket = words[2];
                return 0f;
            case "wait":
                return Seconds(rest);
            case "screen":
                PrintScreen();
                return 0f;
            case "quit":
                return -1f;
            default:
                Console.WriteLine("Comando desconocido: " + command);
                return 0f;
        }
    }

    private static Key ParseKey(string name)
    {
        return Enum.Parse<Key>(name, true);
    }

    private static float Seconds(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>Presses the IMGUI button drawn last frame with that text, else the active uGUI button with that label.</summary>
    private static void Click(string label)
    {
        foreach (GuiElement element in GUI.LastFrame)
        {
            if ((element.Kind == "Button" || element.Kind == "RepeatButton") && element.Text == label)
            {
                GUI.PressButton(label);
                return;
            }
        }
        foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
        {
            Text text = button.GetComponentInChildren<Text>();
            if (button.interactable && text != null && text.text == label)
            {
                button.onClick.Invoke();
                return;
            }
        }
        Console.WriteLine("No hay boton en pantalla: " + label);
    }

    /// <summary>Types into an IMGUI TextField by its index on screen, else a uGUI InputField by its caption.</summary>
    private static void TypeInto(string field, string text)
    {
        if (int.TryParse(field, out int index))
        {
            GUI.TypeInField(index, text);
            return;
        }
        foreach (InputField input in UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
        {
            if (input.gameObject.name.StartsWith(field, StringComparison.OrdinalIgnoreCase))
            {
                input.text = text;
                return;
            }
        }
        Console.WriteLine("No hay campo en pantalla: " + field);
    }

    private static void PrintScreen()
    {
        Console.WriteLine("---- pantalla ----");
        Console.Write(GUI.Describe());
        foreach (Text text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
        {
            if (!string.IsNullOrEmpty(text.text) && text.GetComponentInParent<Button>() == null)
            {
                Console.WriteLine("[Text] " + text.text);
            }
        }
        foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
        {
            Text label = button.GetComponentInChildren<Text>();
            Console.WriteLine("[Button] " + (label != null ? label.text : button.name));
        }
        Console.WriteLine("------------------");
    }
}
