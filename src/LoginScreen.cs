/*
 * Builds and runs a full-screen uGUI login dialog that authenticates against the ElRetoApiClient
 * backend. The UI is created in code during Awake and then hidden. Open shows it and first asks
 * the client for an existing session, skipping the form when one is active. A successful session
 * check or login hides the dialog and raises LoggedIn with the username. A busy flag, mirrored in
 * the button's interactable state, keeps a second request from starting while one is pending.
 */
using System;
using ElReto.Backend;
using UnityEngine;
using UnityEngine.UI;

public class LoginScreen : MonoBehaviour
{
    /// <summary>
    /// Raised with the username after a successful session check or login; it is not raised when
    /// the dialog is closed with VOLVER.
    /// </summary>
    public Action<string> LoggedIn;

    private RectTransform root;
    private InputField userField;
    private InputField passwordField;
    private Text statusLabel;
    private Button loginButton;
    private bool busy;

    private void Awake()
    {
        BuildUi();
        Hide();
    }

    /// <summary>
    /// The form stays disabled until the session check answers. A failed check only resets the
    /// prompt and does not show the error text.
    /// </summary>
    public void Open()
    {
        root.gameObject.SetActive(true);
        SetStatus("Comprobando sesion...", UITheme.TextDim);
        SetBusy(true);
        ElRetoApiClient.EnsureExists().CheckSession((wallet, error) =>
        {
            SetBusy(false);
            if (error == null && wallet != null && wallet.ok)
            {
                SetStatus("Sesion activa: " + wallet.username, UITheme.Green);
                Confirm(wallet.username);
                return;
            }

            SetStatus("Inicia sesion con tu cuenta del portal.", UITheme.TextDim);
        });
    }

    public void Hide()
    {
        root.gameObject.SetActive(false);
    }

    private void Confirm(string username)
    {
        Hide();
        if (LoggedIn != null)
        {
            LoggedIn(username);
        }
    }

    /// <summary>
    /// Presses are ignored while a request is pending. The login is trimmed but the password is
    /// taken exactly as typed, so surrounding spaces count as part of it.
    /// </summary>
    private void SubmitLogin()
    {
        if (busy)
        {
            return;
        }

        string login = userField.text != null ? userField.text.Trim() : string.Empty;
        string password = passwordField.text ?? string.Empty;
        if (login.Length == 0 || password.Length == 0)
        {
            SetStatus("Escribe tu usuario y contrasena.", UITheme.Amber);
            return;
        }

        SetBusy(true);
        SetStatus("Conectando...", UITheme.TextDim);
        ElRetoApiClient.EnsureExists().Login(login, password, (result, error) =>
        {
            SetBusy(false);
            // Any non-null error string is shown as-is in red, and the dialog stays open for
            // another attempt.
            if (error != null)
            {
                SetStatus(error, UITheme.Red);
                return;
            }

            SetStatus(result.mensaje, UITheme.Green);
            Confirm(result.username);
        });
    }

    /// <summary>
    /// Keeps the busy flag and the button's interactable state in step, so the button cannot start
    /// a request while one is pending.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        if (loginButton != null)
        {
            loginButton.interactable = !value;
        }
    }

    private void SetStatus(string message, Color color)
    {
        statusLabel.text = message;
        statusLabel.color = color;
    }

    /// <summary>
    /// Builds the hierarchy under a stretched root. A near-opaque blocker covers the whole screen,
    /// then a centred 860×900 panel holds the title, fields, status and buttons, each anchored to
    /// its top or bottom edge.
    /// </summary>
    private void BuildUi()
    {
        root = UIFactory.CreateStretchedChild(transform, "Login Root");
        UIFactory.Stretch(UIFactory.CreateFlatImage(root, "Blocker", new Color(0.01f, 0.015f, 0.03f, 0.97f), true).transform as RectTransform);

        Image panel = UIFactory.CreatePanel(root, "Panel", UITheme.PanelDark, true);
        UIFactory.SetAnchor(panel.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(860f, 900f), Vector2.zero);

        Text title = UIFactory.CreateText(panel.transform, "Title", "EL RETO", 84, UITheme.Gold, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(title.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 110f), new Vector2(0f, -36f));

        Text subtitle = UIFactory.CreateText(panel.transform, "Subtitle", "INICIA SESION PARA COMPETIR", 34, UITheme.TextDim, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(subtitle.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 44f), new Vector2(0f, -150f));

        // Offsets are measured from the panel's top edge, and each caption sits 52 px above its
        // box, at -208 and -368.
        userField = CreateField(panel.transform, "Usuario o correo", false, -260f);
        passwordField = CreateField(panel.transform, "Contrasena", true, -420f);

        statusLabel = UIFactory.CreateText(panel.transform, "Status", string.Empty, 30, UITheme.TextDim, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(statusLabel.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-80f, 80f), new Vector2(0f, -540f));

        loginButton = UIFactory.CreateButton(panel.transform, "Login Button", "ENTRAR", UITheme.ButtonConfirm, 40, SubmitLogin);
        UIFactory.SetAnchor(loginButton.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(560f, 118f), new Vector2(0f, 168f));

        Button closeButton = UIFactory.CreateButton(panel.transform, "Close Button", "VOLVER", UITheme.ButtonNeutral, 32, Hide);
        UIFactory.SetAnchor(closeButton.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(560f, 96f), new Vector2(0f, 44f));

        Text hint = UIFactory.CreateText(panel.transform, "Hint", "¿Sin cuenta? Registrate gratis en el portal web.", 26, UITheme.TextDim, TextAnchor.MiddleCenter, false, true);
        UIFactory.SetAnchor(hint.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-80f, 40f), new Vector2(0f, 6f));
    }

    /// <summary>
    /// Makes a captioned single-line InputField on a panel image, which also serves as the field's
    /// target graphic for state tinting.
    /// </summary>
    private InputField CreateField(Transform parent, string label, bool secret, float offsetY)
    {
        Text caption = UIFactory.CreateText(parent, label + " Caption", label.ToUpperInvariant(), 28, UITheme.TextDim, TextAnchor.MiddleLeft, true, true);
        UIFactory.SetAnchor(caption.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-160f, 36f), new Vector2(0f, offsetY + 52f));

        Image box = UIFactory.CreatePanel(parent, label + " Box", UITheme.PanelSoft, true);
        UIFactory.SetAnchor(box.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(700f, 104f), new Vector2(0f, offsetY));

        Text text = UIFactory.CreateText(box.transform, "Text", string.Empty, 36, UITheme.TextMain, TextAnchor.MiddleLeft, false, false);
        RectTransform textRect = text.transform as RectTransform;
        UIFactory.Stretch(textRect);
        textRect.offsetMin = new Vector2(24f, 8f);
        textRect.offsetMax = new Vector2(-24f, -8f);
        // Rich text is off so typed characters such as angle brackets are shown literally.
        text.supportRichText = false;

        InputField field = box.gameObject.AddComponent<InputField>();
        field.targetGraphic = box;
        field.textComponent = text;
        field.lineType = InputField.LineType.SingleLine;
        // The password content type masks the typed characters on screen.
        if (secret)
        {
            field.contentType = InputField.ContentType.Password;
        }

        return field;
    }
}
