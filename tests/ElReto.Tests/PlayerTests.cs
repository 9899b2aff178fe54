/*
 * Runs the Aritmetica Player as its own process with a piped script. Enter starts the tournament,
 * and the wait lets the first question appear. Digit4 and Numpad2 type 42, and "screen" prints the
 * labels checked below. The process must exit with code 0 after "quit".
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The Player as a user runs it: a process with a script piped into it.</summary>
public class PlayerTests : GameTest
{
    [Fact]
    public void PipedScript_StartsTheTournamentTypesAnAnswerAndPrintsTheScreen()
    {
        StringWriter output = new StringWriter();
        Process player = StartPlayer("Aritmetica", output, "key Enter", "wait 3.5", "key Digit4", "key Numpad2", "screen", "quit");

        Assert.Equal(0, ExitCode(player));
        string screen = output.ToString();
        Assert.Contains("Reto Aritmetico: torneo creado con", screen);
        Assert.Contains("[Label] Ronda 1/3  |  Pregunta 1", screen);
        Assert.Matches(@"\[Label\] \d+ [+-] \d+", screen);
        Assert.Contains("[Box] 42", screen);
        Assert.Contains("[Label] POZO S/5.0", screen);
    }
}
