// Stand-in of the ERP client's UI API: the client application (its menu tree and the user picking a menu entry).
using System;

namespace SAPbouiCOM
{
    /// <summary>The running client as an add-on sees it: the root menu collection, and menu picks.</summary>
    public class Application
    {
        /// <summary>The root menu collection; a host adds its top menus here.</summary>
        public Menus Menus { get; } = new Menus();

        /// <summary>Raised when the user picks a menu entry.</summary>
        public event Action<MenuItem> MenuPicked;

        /// <summary>The menu entry with this UID anywhere in the tree, or null.</summary>
        public MenuItem FindMenuItem(string uid) => Menus.Find(uid);

        /// <summary>Picks the menu entry as the user would; an unknown UID is an error.</summary>
        public void ActivateMenuItem(string uid)
        {
            MenuItem item = FindMenuItem(uid);
            if (item == null)
                throw new ArgumentException($"There is no menu entry '{uid}'.");
            MenuPicked?.Invoke(item);
        }
    }
}
