// Plain stand-in for the Unity engine's immediate-mode GUI (IMGUI). Nothing is drawn: each frame's
// labels, boxes, buttons and fields are recorded in order, and the host can press a button by its
// text, hold a repeat button, or type into a text field by its index on screen.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, while Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent(string.Empty);

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    /// <summary>One recorded IMGUI call: its kind (Label, Box, Button, RepeatButton, TextField), text and place.</summary>
    public sealed class GuiElement
    {
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public Rect Position { get; internal set; }
    }

    public static class GUI
    {
        private static List<GuiElement> current = new List<GuiElement>();
        private static string pendingPress;
        private static readonly Dictionary<string, float> heldUntil = new Dictionary<string, float>();
        private static readonly Dictionary<int, string> pendingTyping = new Dictionary<int, string>();
        private static int textFieldIndex;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What the last finished frame drew, in drawing order.</summary>
        public static IReadOnlyList<GuiElement> LastFrame { get; private set; } = new List<GuiElement>();

        /// <summary>Presses, in the next frame, the first Button or RepeatButton showing that text.</summary>
        public static void PressButton(string text)
        {
            pendingPress = text;
        }

        /// <summary>Holds down the RepeatButton showing that text for that many seconds.</summary>
        public static void HoldButton(string text, float seconds)
        {
            heldUntil[text] = Time.time + seconds;
        }

        /// <summary>Types text into the TextField drawn at that index (0 = the first on screen) in the next frame.</summary>
        public static void TypeInField(int index, string text)
        {
            pendingTyping[index] = text;
        }

        /// <summary>The last frame's elements as lines of text.</summary>
        public static string Describe()
        {
            StringBuilder text = new StringBuilder();
            foreach (GuiElement element in LastFrame)
            {
                if (!string.IsNullOrEmpty(element.Text) || element.Kind == "TextField")
                {
                    text.AppendLine("[" + element.Kind + "] " + element.Text);
                }
            }
            return text.ToString();
        }

        internal static void BeginFrame()
        {
            current = new List<GuiElement>();
            textFieldIndex = 0;
            color = Color.white;
        }

        internal static void EndFrame()
        {
            LastFrame = current;
            pendingPress = null;
            pendingTyping.Clear();
        }

        internal static void Clear()
        {
            LastFrame = new List<GuiElement>();
            pendingPress = null;
            heldUntil.Clear();
            pendingTyping.Clear();
        }

        private static void Record(string kind, Rect position, string text)
        {
            current.Add(new GuiElement { Kind = kind, Text = text ?? string.Empty, Position = position });
        }

        public static void Label(Rect position, string text)
        {
            Record("Label", position, text);
        }

        /// <summary>
        /// The style is ignored here and in every method below that takes one, while Unity uses it
        /// to lay out and draw the control.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, text);
        }

        public static void Box(Rect position, string text)
        {
            Record("Box", position, text);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Record("Box", position, text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Box", position, content.text);
        }

        /// <summary>
        /// The body is empty, so the texture is neither drawn nor recorded in LastFrame, while
        /// Unity draws it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", position, text);
            // True only in the frame after PressButton, and only for the first button drawn with
            // that text, while Unity returns true when the user clicks the button.
            if (pendingPress != null && pendingPress == text)
            {
                pendingPress = null;
                return true;
            }
            return false;
        }

        public static bool RepeatButton(Rect position, string text, GUIStyle style)
        {
            Record("RepeatButton", position, text);
            if (pendingPress != null && pendingPress == text)
            {
                pendingPress = null;
                return true;
            }
            // Stays true until Time.time passes the time set by HoldButton, while Unity's is true
            // each frame the user holds the button down.
            return heldUntil.TryGetValue(text, out float until) && Time.time <= until;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int index = textFieldIndex++;
            if (pendingTyping.TryGetValue(index, out string typed))
            {
                pendingTyping.Remove(index);
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            Record("TextField", position, text);
            return text;
        }
    }
}
