// Stand-in of the maker's add-on framework: the helper that adds a menu entry to the client's menu tree.
using System;
using SAPbouiCOM;

namespace Fensanix.Foundation.SboGui.Utilities
{
    public static class SboApplicationHelper
    {
        /// <summary>
        /// Adds the entry at the end of the parent menu and returns it. An entry with the UID under this parent is
        /// kept (its caption updated); the UID in use elsewhere in the menu tree is an error.
        /// </summary>
        public static MenuItem AddMenuItem(Application application, MenuItem parent, string uid, string caption, BoMenuType type)
        {
            MenuItem existing = parent.SubMenus.Exists(uid) ? parent.SubMenus.Item(uid) : null;
            if (existing != null)
            {
                existing.String = caption;
                return existing;
            }
            if (application.FindMenuItem(uid) != null)
                throw new InvalidOperationException($"The menu UID '{uid}' is used elsewhere in the menu tree.");
            return parent.SubMenus.Add(uid, caption, type, parent.SubMenus.Count);
        }
    }
}
