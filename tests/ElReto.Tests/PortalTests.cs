using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The portal login against the backend stand-in, and the backend settings.</summary>
public class PortalTests : GameTest
{
    private static bool Shows(string text)
    {
        return UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.text == text);
    }

    private static void Type(string caption, string text)
    {
        UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).Single(f => f.name == caption + " Box").text = text;
    }

    private static void Click(string label)
    {
        UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();
    }

    [Fact]
    public void Login_EmptyFieldsWrongPasswordLoginAndSessionReuse()
    {
        StartBackend();
        Scenes.Load("Semaforo", false);
        Until(() => Shows("Inicia sesion con tu cuenta del portal."), 10f, realTime: true);

        Click("ENTRAR");
        Assert.True(Shows("Escribe tu usuario y contrasena."));

        Type("Usuario o correo", "ana");
        Type("Contrasena", "equivocada");
        Click("ENTRAR");
        Until(() => !Shows("Conectando..."), 10f, realTime: true);
        Assert.True(Shows("Usuario o contrasena incorrectos."));
        Assert.Equal(string.Empty, ServerRoomGate.LocalUsername);

        Type("Contrasena", "ana123");
        Click("ENTRAR");
        Until(() => !Shows("EL RETO"), 10f, realTime: true);
        Assert.Equal("ana", ServerRoomGate.LocalUsername);

        // A new start reuses the portal session without asking again.
        ServerRoomGate.LocalUsername = string.Empty;
        Scenes.Load("Semaforo", false);
        Until(() => ServerRoomGate.LocalUsername == "ana", 10f, realTime: true);
        Assert.False(Shows("EL RETO"));
    }

    [Fact]
    public void BackendConfig_OverrideAndMatchKey()
    {
        BackendConfig.SetBaseUrl("http://127.0.0.1:5080//");
        Assert.Equal("http://127.0.0.1:5080", BackendConfig.BaseUrl);
        BackendConfig.SetBaseUrl("  ");
        Assert.Equal("https://www.game-backend.example", BackendConfig.BaseUrl);

        Assert.Equal("dev-match-key-local", BackendConfig.MatchServerKey);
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
