using UnityEngine;

// Fija la dirección del backend: un valor por defecto constante en el código, que se puede
// sobrescribir en tiempo de ejecución con `SetBaseUrl`.
public static class BackendConfig
{
    // Dirección del backend por defecto.
    const string DefaultBaseUrl = "https://www.game-backend.example";

    // Dirección que sustituye a la de por defecto (p. ej. la recibida con `-backendUrl <url>`
    // en el host dedicado) sin recompilar.
    static string overrideBaseUrl;

    public static string BaseUrl
    {
        get
        {
            // An empty override falls back to the default.
            if (!string.IsNullOrEmpty(overrideBaseUrl))
            {
                return overrideBaseUrl;
            }
            return DefaultBaseUrl;
        }
    }

    public static void SetBaseUrl(string url)
    {
        // Blank input clears the override; trailing slashes are trimmed so the stored base never
        // ends in '/'.
        overrideBaseUrl = string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/');
    }

    // Llave secreta del host dedicado frente al servicio multijugador.
    // Va por variable de entorno `ELRETO_MATCH_KEY` o por argumento de lanzamiento
    // (`-matchKey ...`), para no dejarla fija en el binario.
    public static string MatchServerKey
    {
        get
        {
            // The environment variable takes precedence over -matchKey.
            string fromEnv = System.Environment.GetEnvironmentVariable("ELRETO_MATCH_KEY");
            if (!string.IsNullOrEmpty(fromEnv))
            {
                return fromEnv;
            }

            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short so args[i + 1] exists; a trailing -matchKey with no value is
            // ignored. The match is case-sensitive, unlike GetArg.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-matchKey")
                {
                    return args[i + 1];
                }
            }
            // Without either source there is no key, and the backend refuses the host's calls.
            return null;
        }
    }
}
