// Stand-in of the desktop's UI Automation (System.Windows.Automation, from UIAutomationClient and
// UIAutomationTypes), which does not run under Mono: only the members BravoTro.MigrationAssistant.Helpers's automation helpers
// call. Its desktop, AutomationElement.RootElement, holds the windows put on it with Add (none
// until then). An action done through a pattern (invoke, set value, toggle, close) is recorded in
// the Actions of the window it was done on; closing a window takes it off the desktop.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4
    }

    public enum ToggleState
    {
        Off,
        On
    }

    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string programmaticName)
        {
            ProgrammaticName = programmaticName;
        }

        public string ProgrammaticName { get; }
    }

    public sealed class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(string programmaticName) : base(programmaticName)
        {
        }
    }

    public sealed class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string programmaticName) : base(programmaticName)
        {
        }
    }

    public sealed class ControlType : AutomationIdentifier
    {
        public static readonly ControlType Window = new ControlType("Window");
        public static readonly ControlType Pane = new ControlType("Pane");
        public static readonly ControlType Text = new ControlType("Text");
        public static readonly ControlType Edit = new ControlType("Edit");
        public static readonly ControlType Button = new ControlType("Button");
        public static readonly ControlType CheckBox = new ControlType("CheckBox");
        public static readonly ControlType ComboBox = new ControlType("ComboBox");
        public static readonly ControlType ListItem = new ControlType("ListItem");

        private ControlType(string name) : base("ControlType." + name)
        {
        }
    }

    /// <summary>
    /// One element of the desktop's tree: the desktop itself, a window or a control in it.
    /// </summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty("AutomationElementIdentifiers.IsPasswordProperty");

        /// <summary>
        /// The desktop; its children are the top-level windows.
        /// </summary>
        public static AutomationElement RootElement { get; } = new AutomationElement(ControlType.Pane, "Desktop", "#32769");

        private static readonly object _tree = new object();
        private readonly List<AutomationElement> _children = new List<AutomationElement>();
        private AutomationElement _parent;

        /// <summary>
        /// A window or control, owned by this process until ProcessId says otherwise.
        /// </summary>
        public AutomationElement(ControlType controlType, string name, string className = "")
        {
            ControlType = controlType;
            Name = name ?? "";
            ClassName = className ?? "";
            ProcessId = Process.GetCurrentProcess().Id;
        }

        internal ControlType ControlType { get; }
        internal string Name { get; }
        internal string ClassName { get; }
        public int ProcessId { get; set; }
        public bool IsPassword { get; set; }
        public string Value { get; set; } = "";
        public ToggleState ToggleState { get; set; }

        /// <summary>
        /// What was done on this window and its controls, in order ("Invoke 'OK'", ...).
        /// </summary>
        public List<string> Actions { get; } = new List<string>();

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(this); }
        }

        /// <summary>
        /// Puts the elements into this one (windows onto the desktop, controls into a window).
        /// </summary>
        public AutomationElement Add(params AutomationElement[] children)
        {
            lock (_tree)
            {
                foreach (var child in children)
                {
                    child._parent = this;
                    _children.Add(child);
                }
            }
            return this;
        }

        /// <summary>
        /// Takes the element out of its parent, without recording anything.
        /// </summary>
        public void Remove()
        {
            lock (_tree)
            {
                _parent?._children.Remove(this);
                _parent = null;
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            lock (_tree)
            {
                if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) found.Add(this);
                Collect(this, scope, condition, found);
            }
            return new AutomationElementCollection(found.ToArray());
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object patternObject;
            if (!TryGetCurrentPattern(pattern, out patternObject)) throw new InvalidOperationException("Unsupported pattern " + pattern.ProgrammaticName);
            return patternObject;
        }

        /// <summary>
        /// Buttons and list items are invoked, edits and combo boxes take a value, check boxes
        /// toggle and windows close.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            if (pattern == InvokePattern.Pattern && (ControlType == ControlType.Button || ControlType == ControlType.ListItem)) patternObject = new InvokePattern(this);
            else if (pattern == ValuePattern.Pattern && (ControlType == ControlType.Edit || ControlType == ControlType.ComboBox)) patternObject = new ValuePattern(this);
            else if (pattern == TogglePattern.Pattern && ControlType == ControlType.CheckBox) patternObject = new TogglePattern(this);
            else if (pattern == WindowPattern.Pattern && ControlType == ControlType.Window) patternObject = new WindowPattern(this);
            return patternObject != null;
        }

        /// <summary>
        /// Records the action on the top-level window that holds this element.
        /// </summary>
        internal void Record(string action)
        {
            lock (_tree)
            {
                var window = this;
                while (window._parent != null && window._parent != RootElement) window = window._parent;
                window.Actions.Add(string.Format("{0} '{1}'", action, Name).TrimEnd());
            }
        }

        private static void Collect(AutomationElement element, TreeScope scope, Condition condition, List<AutomationElement> found)
        {
            foreach (var child in element._children)
            {
                if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0 && condition.Matches(child)) found.Add(child);
                if ((scope & TreeScope.Descendants) != 0) Collect(child, scope, condition, found);
            }
        }

        public struct AutomationElementInformation
        {
            private readonly AutomationElement _element;

            internal AutomationElementInformation(AutomationElement element)
            {
                _element = element;
            }

            public string Name { get { return _element.Name; } }
            public string ClassName { get { return _element.ClassName; } }
            public int ProcessId { get { return _element.ProcessId; } }
            public bool IsPassword { get { return _element.IsPassword; } }
        }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly AutomationElement[] _elements;

        internal AutomationElementCollection(AutomationElement[] elements)
        {
            _elements = elements;
        }

        public IEnumerator GetEnumerator()
        {
            return _elements.GetEnumerator();
        }
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();

        internal virtual bool Matches(AutomationElement element)
        {
            return true;
        }
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }
        public object Value { get; }

        internal override bool Matches(AutomationElement element)
        {
            object current = Property == AutomationElement.ControlTypeProperty ? element.ControlType
                : Property == AutomationElement.IsPasswordProperty ? (object)element.IsPassword
                : throw new ArgumentException("Unsupported property " + Property.ProgrammaticName);
            return Equals(current, Value);
        }
    }

    public class BasePattern
    {
        internal readonly AutomationElement _element;

        internal BasePattern(AutomationElement element)
        {
            _element = element;
        }
    }

    public class InvokePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");

        internal InvokePattern(AutomationElement element) : base(element)
        {
        }

        public void Invoke()
        {
            _element.Record("Invoke");
        }
    }

    public class ValuePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");

        internal ValuePattern(AutomationElement element) : base(element)
        {
        }

        public void SetValue(string value)
        {
            _element.Value = value;
            _element.Record("SetValue");
        }
    }

    public class TogglePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("TogglePatternIdentifiers.Pattern");

        internal TogglePattern(AutomationElement element) : base(element)
        {
        }

        public TogglePatternInformation Current
        {
            get { return new TogglePatternInformation(_element.ToggleState); }
        }

        public void Toggle()
        {
            _element.ToggleState = _element.ToggleState == ToggleState.On ? ToggleState.Off : ToggleState.On;
            _element.Record("Toggle");
        }

        public struct TogglePatternInformation
        {
            internal TogglePatternInformation(ToggleState toggleState)
            {
                ToggleState = toggleState;
            }

            public ToggleState ToggleState { get; }
        }
    }

    public class WindowPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("WindowPatternIdentifiers.Pattern");

        internal WindowPattern(AutomationElement element) : base(element)
        {
        }

        /// <summary>
        /// Records the close on the window and takes it off the desktop.
        /// </summary>
        public void Close()
        {
            _element.Record("Close");
            _element.Remove();
        }
    }
}
