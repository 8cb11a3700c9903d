// Stand-in for Unity's UIElements: a tree of named elements with text labels. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();

        public string name { get; set; } = string.Empty;
        public IEnumerable<VisualElement> Children() { return _children; }
        public void Add(VisualElement child) { _children.Add(child); }
    }

    public class Label : VisualElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
        public string text { get; set; }
    }
}
