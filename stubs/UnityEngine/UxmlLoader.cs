// Stand-in for Unity's UXML importer: reads a .uxml file into elements. It knows the controls the
// scripts use and the attributes name, class, text, choices, low-value, high-value and an inline
// style's display.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    internal static class UxmlLoader
    {
        internal static void Load(string path, VisualElement target)
        {
            XElement root = XDocument.Load(path).Root;
            foreach (XElement child in root.Elements()) Add(child, target);
        }

        private static void Add(XElement xml, VisualElement parent)
        {
            VisualElement element = Create(xml.Name.LocalName);
            if (element == null) return;

            foreach (XAttribute attribute in xml.Attributes())
            {
                string value = attribute.Value;
                // Any attribute other than these seven is ignored, so a label, value, tooltip or
                // focusable set in the UXML has no effect here, while Unity's importer applies
                // them.
                switch (attribute.Name.LocalName)
                {
                    case "name": element.name = value; break;
                    case "class":
                        foreach (string c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c);
                        break;
                    case "style": ApplyStyle(element, value); break;
                    case "text": if (element is TextElement t) t.text = value; break;
                    case "choices": if (element is DropdownField d) d.choices = value.Split(',').Select(c => c.Trim()).ToList(); break;
                    case "low-value": if (element is SliderInt lo) lo.lowValue = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "high-value": if (element is SliderInt hi) hi.highValue = int.Parse(value, CultureInfo.InvariantCulture); break;
                }
            }

            parent.Add(element);
            foreach (XElement child in xml.Elements()) Add(child, element);
        }

        private static VisualElement Create(string tag)
        {
            switch (tag)
            {
                case "VisualElement": return new VisualElement();
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextField": return new TextField();
                case "Toggle": return new Toggle();
                case "SliderInt": return new SliderInt();
                case "DropdownField": return new DropdownField();
                case "ScrollView": return new ScrollView();
                default: return null;
            }
        }

        private static void ApplyStyle(VisualElement element, string css)
        {
            foreach (string declaration in css.Split(';'))
            {
                string[] parts = declaration.Split(':');
                if (parts.Length != 2) continue;
                string value = parts[1].Trim();
                // Only display is read, and any value other than none gives Flex; Unity's inline
                // style also takes the other USS properties.
                switch (parts[0].Trim())
                {
                    case "display": element.style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                }
            }
        }
    }
}
