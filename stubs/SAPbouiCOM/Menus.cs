// Stand-in of the ERP client's UI API: menu entries, their sub-menu collections and the menu types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SAPbouiCOM
{
    public enum BoMenuType
    {
        mt_STRING,
        mt_POPUP,
    }

    public class MenuItem
    {
        internal MenuItem(string uid, string caption, BoMenuType type)
        {
            UID = uid;
            String = caption;
            Type = type;
        }

        public string UID { get; }
        /// <summary>The caption.</summary>
        public string String { get; set; }
        public BoMenuType Type { get; }
        public Menus SubMenus { get; } = new Menus();
    }

    /// <summary>The entries of one menu level, in their order.</summary>
    public class Menus : IEnumerable<MenuItem>
    {
        private readonly List<MenuItem> m_items = new List<MenuItem>();

        public int Count => m_items.Count;

        /// <summary>The direct entry with this UID; an error when there is none (Exists tells first).</summary>
        public MenuItem Item(string uid) => m_items.FirstOrDefault(m => m.UID == uid) ?? throw new ArgumentException($"There is no menu entry '{uid}'.");

        public MenuItem Item(int index) => m_items[index];

        public bool Exists(string uid) => m_items.Any(m => m.UID == uid);

        /// <summary>Adds an entry at the position (clamped to the end); a UID already on this level is an error.</summary>
        public MenuItem Add(string uid, string caption, BoMenuType type, int position)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentException("A menu entry needs a UID.", nameof(uid));
            if (Exists(uid))
                throw new InvalidOperationException($"The menu entry '{uid}' exists already.");
            var item = new MenuItem(uid, caption, type);
            m_items.Insert(Math.Max(0, Math.Min(position, m_items.Count)), item);
            return item;
        }

        internal MenuItem Find(string uid)
        {
            foreach (MenuItem item in m_items)
            {
                MenuItem found = item.UID == uid ? item : item.SubMenus.Find(uid);
                if (found != null)
                    return found;
            }
            return null;
        }

        public IEnumerator<MenuItem> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
