// Stand-in of the maker's add-on framework: the base class of an add-on plugin and its item-event arguments.
using System;

namespace Fensanix.Foundation.SboGui
{
    /// <summary>A plugin of an add-on; the host calls InitializePlugin, then AddMenuItems.</summary>
    public abstract class SboAddOnPlugin
    {
        protected SboAddOnPlugin(SboAddOn addOn)
        {
            AddOn = addOn ?? throw new ArgumentNullException(nameof(addOn));
        }

        public SboAddOn AddOn { get; }

        public virtual void InitializePlugin() { }

        /// <summary>rootMenuItem: the client's menu the plugin hangs entries under; addOnMenuItem: the add-on's own menu (may be null).</summary>
        public virtual void AddMenuItems(SAPbouiCOM.Application application, SAPbouiCOM.MenuItem rootMenuItem, SAPbouiCOM.MenuItem addOnMenuItem) { }

        public virtual void OnItemEvent(ApplicationItemEventArgs e) { }
    }

    public class SboItemEventArgs : EventArgs
    {
        public SboItemEventArgs(bool beforeAction, SboItemEventType eventType, string formType)
        {
            BeforeAction = beforeAction;
            EventType = eventType;
            FormType = formType;
        }

        public bool BeforeAction { get; }
        public SboItemEventType EventType { get; }
        public string FormType { get; }
    }

    public class ApplicationItemEventArgs : EventArgs
    {
        public ApplicationItemEventArgs(SboItemEventArgs itemEventArgs)
        {
            ItemEventArgs = itemEventArgs;
        }

        public SboItemEventArgs ItemEventArgs { get; }
    }
}
