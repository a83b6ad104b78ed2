// The player's typed commands: click NAME, set NAME VALUE, key KEY, show NAME, quit. NAME is an
// element name in any open UI document.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public static class Commands
    {
        public static void Run(string line)
        {
            string[] parts = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string argument = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "click": Click(argument); break;
                case "set": Set(argument, parts.Length > 2 ? parts[2] : ""); break;
                case "key": Key(argument); break;
                case "show": Console.WriteLine(Show(argument)); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("Commands: click NAME | set NAME VALUE | key KEY | show NAME | quit"); break;
            }
        }

        public static VisualElement Find(string name) =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Select(d => d.rootVisualElement?.Q<VisualElement>(name))
                .LastOrDefault(e => e != null);

        /// <summary>A pointer press and release on the element, then its click, as a mouse gives them.</summary>
        public static bool Click(string name)
        {
            VisualElement element = Find(name);
            if (element == null) return NotFound(name);
            // Unlike a real mouse press in Unity, these events carry no pointer position or
            // pressed button, and no pointer moves over or enters the element first.
            element.SendEvent(new PointerDownEvent());
            element.SendEvent(new PointerUpEvent());
            element.SendEvent(new ClickEvent());
            return true;
        }

        public static bool Set(string name, string value)
        {
            switch (Find(name))
            {
                case null: return NotFound(name);
                case BaseField<string> text: text.value = value; return true;
                case Toggle toggle: toggle.value = value == "true" || value == "1" || value == "on"; return true;
                case SliderInt slider when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number): slider.value = number; return true;
                case SliderInt _: Console.WriteLine(name + " takes a whole number"); return false;
                default: Console.WriteLine(name + " takes no value"); return false;
            }
        }

        /// <summary>
        /// Presses the key for one frame on the keyboard, and sends it to the focused element of
        /// each open document; an arrow key also sends a navigation move, as Unity's input module does.
        /// </summary>
        public static bool Key(string key)
        {
            if (!Enum.TryParse(key, true, out KeyCode keyCode))
            {
                Console.WriteLine("Unknown key " + key);
                return false;
            }
            Devices.PressKey(keyCode);
            foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                VisualElement target = document.focusedElement ?? document.rootVisualElement;
                // The event carries only the key code, and no KeyUpEvent follows. A real keyboard
                // in Unity also sends KeyUpEvent on release and fills in the typed character, so a
                // text field gets no text from this.
                target?.SendEvent(new KeyDownEvent { keyCode = keyCode });
                NavigationMoveDirection direction = keyCode == KeyCode.UpArrow ? NavigationMoveDirection.Up
                    : keyCode == KeyCode.DownArrow ? NavigationMoveDirection.Down
                    : keyCode == KeyCode.LeftArrow ? NavigationMoveDirection.Left
                    : keyCode == KeyCode.RightArrow ? NavigationMoveDirection.Right : NavigationMoveDirection.None;
                if (direction != NavigationMoveDirection.None) target?.SendEvent(new NavigationMoveEvent { direction = direction });
            }
            return true;
        }

        public static string Show(string name)
        {
            VisualElement e = Find(name);
            if (e == null) return name + " not found";
            string text = e is TextElement t ? " text=\"" + t.text + "\"" : "";
            string value = e is BaseField<string> s ? " value=\"" + s.value + "\""
                : e is Toggle b ? " value=" + b.value
                : e is SliderInt i ? " value=" + i.value : "";
            return name + ":" + text + value + " display=" + e.resolvedStyle.display + " enabled=" + e.enabledInHierarchy +
                   " classes=[" + string.Join(" ", e.GetClasses()) + "]";
        }

        private static bool NotFound(string name)
        {
            Console.WriteLine(name + " not found");
            return false;
        }
    }
}
