// Stand-in for UnityEngine, the game's engine: only the members the plugin calls. Nothing is drawn: each
// OnGUI pass is written out as text, text fields and buttons numbered in the order drawn, and the host hands
// in one input before a pass.
using System;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // Calls the component's method of that name, private or not, as Unity does.
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // A missing method is skipped silently here, whereas Unity's SendMessage logs an error
            // by default.
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped here, whereas Unity's Rect keeps position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
    }

    public static class GUILayout
    {
        private static readonly StringBuilder _pass = new StringBuilder();
        private static bool _inRow;
        private static int _control;
        private static int _inputControl;
        private static string _inputText;

        // The host's part: one OnGUI pass after one input, a click on control N (text null) or new text for
        // field N (control 0 for none); returns the pass as text.
        public static string RunPass(MonoBehaviour behaviour, int control, string text)
        {
            _pass.Length = 0;
            _inRow = false;
            _control = 0;
            _inputControl = control;
            _inputText = text;
            behaviour.SendMessage("OnGUI");
            return _pass.ToString();
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Write("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text)
        {
            Write(text);
        }

        public static string TextField(string text)
        {
            _control++;
            if (_control == _inputControl && _inputText != null)
            {
                text = _inputText;
            }

            Write(_control + ":\"" + text + "\"");
            return text;
        }

        public static bool Button(string text)
        {
            _control++;
            Write(_control + ":[" + text + "]");
            return _control == _inputControl && _inputText == null;
        }

        public static void BeginHorizontal()
        {
            _inRow = true;
        }

        public static void EndHorizontal()
        {
            _inRow = false;
            _pass.AppendLine();
        }

        private static void Write(string text)
        {
            if (_inRow)
            {
                _pass.Append(text).Append("  ");
            }
            else
            {
                _pass.AppendLine(text);
            }
        }
    }
}
