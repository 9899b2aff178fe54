/*
 * Checks the portal login screen against the backend from StartBackend, and BackendConfig's URL
 * and match-key handling. Type finds an input field by its caption plus " Box" and sets its text
 * directly.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The portal login against the backend stand-in, and the backend settings.</summary>
public class PortalTests : GameTest
{
    private static void Type(string caption, string text)
    {
        UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).Single(f => f.name == caption + " Box").text = text;
    }

    [Fact]
    public void Login_EmptyFieldsWrongPasswordLoginAndSessionReuse()
    {
        StartBackend();
        Scenes.Load("Semaforo", false);
        Until(() => UiShows("Inicia sesion con tu cuenta del portal."), 10f, realTime: true);

        ClickUi("ENTRAR");
        // Pressing ENTRAR with both fields empty shows a prompt and sends no request.
        Assert.True(UiShows("Escribe tu usuario y contrasena."));

        Type("Usuario o correo", "ana");
        Type("Contrasena", "equivocada");
        ClickUi("ENTRAR");
        Until(() => !UiShows("Conectando..."), 10f, realTime: true);
        Assert.True(UiShows("Usuario o contrasena incorrectos."));
        // A refused login leaves LocalUsername empty.
        Assert.Equal(string.Empty, ServerRoomGate.LocalUsername);

        Type("Contrasena", "ana123");
        ClickUi("ENTRAR");
        Until(() => !UiShows("EL RETO"), 10f, realTime: true);
        Assert.Equal("ana", ServerRoomGate.LocalUsername);

        // A new start reuses the portal session without asking again.
        ServerRoomGate.LocalUsername = string.Empty;
        Scenes.Load("Semaforo", false);
        Until(() => ServerRoomGate.LocalUsername == "ana", 10f, realTime: true);
        Assert.False(UiShows("EL RETO"));
    }

    [Fact]
    public void BackendConfig_OverrideAndMatchKey()
    {
        // SetBaseUrl strips trailing slashes, and a blank value falls back to the default base
        // URL.
        BackendConfig.SetBaseUrl("http://127.0.0.1:5080//");
        Assert.Equal("http://127.0.0.1:5080", BackendConfig.BaseUrl);
        BackendConfig.SetBaseUrl("  ");
        Assert.Equal("https://www.game-backend.example", BackendConfig.BaseUrl);

        // MatchServerKey follows ELRETO_MATCH_KEY and is null while it is unset. The finally block
        // clears it again for later tests.
        Assert.Null(BackendConfig.MatchServerKey);
        Environment.SetEnvironmentVariable("ELRETO_MATCH_KEY", "llave-de-prueba");
        try
        {
            Assert.Equal("llave-de-prueba", BackendConfig.MatchServerKey);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELRETO_MATCH_KEY", null);
        }
    }
}
