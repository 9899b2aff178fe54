/*
 * Talks to the portal backend over HTTP through one persistent component: each endpoint method
 * fills a request DTO and hands it to Send, which starts a coroutine on this component. The
 * coroutine serializes the body, adds the key header for host calls, waits, and then parses the
 * same response text as the expected DTO and, on failure, as the backend's error list.
 * CheckSession, Login and GetRoomDetail never send the key. VerifyTicket, PostMatchEvents,
 * StartRoom and FinishRoom always send it, and RegisterHost leaves the choice to its caller.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ElReto.Backend
{
    /// <summary>
    /// Cliente de la API del portal. Cada llamada es una corrutina sobre UnityWebRequest contra
    /// BackendConfig.BaseUrl, con JSON de JsonUtility, y termina en el callback (dto, error) en el
    /// hilo principal: error es null si todo fue bien; si no, trae los errores del backend o el del
    /// transporte, y el dto leido de la respuesta cuando lo hay.
    /// </summary>
    public class ElRetoApiClient : MonoBehaviour
    {
        // Cabecera con la llave del host dedicado (BackendConfig.MatchServerKey).
        private const string MatchKeyHeader = "X-Match-Key";

        /// <summary>
        /// Set by the first client to run Awake; any later duplicate destroys itself there.
        /// </summary>
        public static ElRetoApiClient Instance { get; private set; }

        /// <summary>
        /// AddComponent runs Awake at once on this active object, so the component returned here
        /// has already become Instance.
        /// </summary>
        public static ElRetoApiClient EnsureExists()
        {
            if (Instance != null)
            {
                return Instance;
            }

            GameObject clientObject = new GameObject("ElReto Api Client");
            // Survives scene loads so requests in flight keep their coroutines.
            DontDestroyOnLoad(clientObject);
            return clientObject.AddComponent<ElRetoApiClient>();
        }

        private void Awake()
        {
            // Destroys the whole GameObject of the extra client, not just this component, so only
            // one client ever sends requests.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        // ---------------- Portal (jugador) ----------------

        public void CheckSession(Action<WalletDto, string> callback)
        {
            // A GET with no body, so SendRoutine sets neither an upload handler nor a Content-Type
            // header.
            Send("GET", "/api/session", null, false, callback);
        }

        public void Login(string username, string password, Action<LoginResponseDto, string> callback)
        {
            LoginRequestDto body = new LoginRequestDto { username = username, password = password };
            // JsonUtility writes public fields under their own names, so the DTO's field names are
            // the JSON names the server reads.
            Send("POST", "/api/login", body, false, callback);
        }

        public void GetRoomDetail(long roomId, Action<RoomDetailDto, string> callback)
        {
            // A room id of 42 gives a GET to BaseUrl + "/api/rooms/42".
            Send("GET", $"/api/rooms/{roomId}", null, false, callback);
        }

        // ---------------- Host dedicado (con llave) ----------------

        public void RegisterHost(long roomId, string address, int port, Action<HostRegisterDto, string> callback, bool useMatchKey)
        {
            HostRegisterRequestDto body = new HostRegisterRequestDto { address = address, port = port };
            // Only this host call takes the key flag from its caller; with false, the request
            // carries no X-Match-Key header.
            Send("POST", $"/api/rooms/{roomId}/host", body, useMatchKey, callback);
        }

        public void VerifyTicket(long roomId, string ticket, Action<VerifyDto, string> callback)
        {
            Send("POST", $"/api/rooms/{roomId}/verify", new VerifyRequestDto { ticket = ticket }, true, callback);
        }

        public void PostMatchEvents(long roomId, MatchEventItemDto[] events, Action<MatchEventsResponseDto, string> callback)
        {
            Send("POST", $"/api/rooms/{roomId}/events", new MatchEventsRequestDto { events = events }, true, callback);
        }

        public void StartRoom(long roomId, Action<StartRoomDto, string> callback)
        {
            // A null body means the POST goes out empty, with no Content-Type.
            Send("POST", $"/api/rooms/{roomId}/start", null, true, callback);
        }

        public void FinishRoom(long roomId, string winnerUsername, Action<FinishRoomDto, string> callback)
        {
            Send("POST", $"/api/rooms/{roomId}/finish", new FinishRequestDto { winnerUsername = winnerUsername }, true, callback);
        }

        private void Send<T>(string method, string path, object body, bool withMatchKey, Action<T, string> callback) where T : class
        {
            // Returns at once; the callback fires after a later frame, once the response arrives.
            StartCoroutine(SendRoutine(method, path, body, withMatchKey, callback));
        }

        private IEnumerator SendRoutine<T>(string method, string path, object body, bool withMatchKey, Action<T, string> callback) where T : class
        {
            // The request is disposed when the routine leaves this block, including through the
            // yield break on success.
            using (UnityWebRequest request = new UnityWebRequest(BackendConfig.BaseUrl + path, method))
            {
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // Always set, so the backend's error body can still be read when the call fails.
                request.downloadHandler = new DownloadHandlerBuffer();
                // If the configured key is null, even a host call goes out without the header.
                string matchKey = withMatchKey ? BackendConfig.MatchServerKey : null;
                if (matchKey != null)
                {
                    request.SetRequestHeader(MatchKeyHeader, matchKey);
                }

                yield return request.SendWebRequest();

                string text = request.downloadHandler.text;
                // Parsed before the status check, so a failed call can still hand its callback a
                // DTO read from the error body.
                T result = Parse<T>(text);
                if (request.result == UnityWebRequest.Result.Success)
                {
                    // A success with an empty or unparsable body reports an error instead of a
                    // silent null.
                    callback?.Invoke(result, result != null ? null : "Respuesta invalida del servidor.");
                    yield break;
                }

                // The backend's own error list wins over the transport's message.
                ApiErrorDto apiError = Parse<ApiErrorDto>(text);
                // Backend messages are joined with spaces, so ["a","b"] becomes "a b". With no
                // list, Unity's transport message is used, such as a connection failure or an HTTP
                // status text.
                string error = apiError != null && apiError.errores != null && apiError.errores.Length > 0
                    ? string.Join(" ", apiError.errores)
                    : request.error;
                // A null callback is allowed; the response is then dropped.
                callback?.Invoke(result, error);
            }
        }

        private static T Parse<T>(string json) where T : class
        {
            // An empty reply parses to null rather than reaching JsonUtility.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception)
            {
                // JsonUtility throws on malformed JSON; the caller gets null and reports an error.
                return null;
            }
        }
    }
}
