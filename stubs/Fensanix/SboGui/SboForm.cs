// Stand-in of the maker's add-on framework: a form of the add-on, its controls (the button) and the form attribute.
using System;
using System.Collections.Generic;
using System.Drawing;
using Fensanix.Foundation.SboGui.Attributes;
using Fensanix.Foundation.SboGui.Controls;

namespace Fensanix.Foundation.SboGui
{
    /// <summary>A form of the add-on. No client window is drawn: the form holds its settings and controls.</summary>
    public class SboForm
    {
        protected SboForm(SboAddOn parent, string formUID, SboForm parentForm)
        {
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            UniqueID = formUID ?? Guid.NewGuid().ToString("N");
            ParentForm = parentForm;
            var attribute = (SboFormAttribute)Attribute.GetCustomAttribute(GetType(), typeof(SboFormAttribute));
            FormType = attribute?.FormType;
            Controls = new SboControlCollection(this);
        }

        protected SboForm(SboAddOn parent, SboForm parentForm) : this(parent, null, parentForm) { }

        public SboAddOn Parent { get; }
        public SboForm ParentForm { get; }
        public string UniqueID { get; }
        public string FormType { get; }
        public SboFormMode FormMode { get; set; }
        public string Title { get; set; }
        public string DefButton { get; set; }
        public Size ClientSize { get; set; }
        public SboControlCollection Controls { get; }

        public virtual void Initialize() { }
    }
}

namespace Fensanix.Foundation.SboGui.Controls
{
    public abstract class SboControl
    {
        public string UniqueID { get; internal set; }
        public SboForm Form { get; internal set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>The controls of a form by their UID.</summary>
    public class SboControlCollection
    {
        private readonly SboForm m_form;
        private readonly Dictionary<string, SboControl> m_controls = new Dictionary<string, SboControl>();

        internal SboControlCollection(SboForm form)
        {
            m_form = form;
        }

        public int Count => m_controls.Count;

        /// <summary>The control with this UID, or null.</summary>
        public SboControl this[string uid]
        {
            get { SboControl c; return m_controls.TryGetValue(uid, out c) ? c : null; }
        }

        public T Add<T>(string uid) where T : SboControl, new()
        {
            if (m_controls.ContainsKey(uid))
                throw new InvalidOperationException($"The form has a control '{uid}' already.");
            var control = new T { UniqueID = uid, Form = m_form };
            m_controls.Add(uid, control);
            return control;
        }
    }

    public class SboButtonEventArgs : EventArgs
    {
    }

    public class SboButton : SboControl
    {
        public string Caption { get; set; }

        public event EventHandler<SboButtonEventArgs> Click;

        /// <summary>Presses the button as the user would: raises Click.</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, new SboButtonEventArgs());
        }
    }
}

namespace Fensanix.Foundation.SboGui.Attributes
{
    /// <summary>How a form is opened (by the menu entry MenuUid) and its form type.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SboFormAttribute : Attribute
    {
        public SboFormAttribute(SboFormLoadType loadType, string formType, string menuUid)
        {
            LoadType = loadType;
            FormType = formType;
            MenuUid = menuUid;
        }

        public SboFormLoadType LoadType { get; }
        public string FormType { get; }
        public string MenuUid { get; }
    }
}
