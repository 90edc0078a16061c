// Stand-in of the maker's WinForms helpers: sets the mouse cursor for a block and restores it on Dispose.
using System;
using System.Windows.Forms;

namespace Fensanix.Foundation.WinGui
{
    public sealed class CursorHelper : IDisposable
    {
        private readonly Cursor m_previous;
        private bool m_disposed;

        public CursorHelper(Cursor cursor)
        {
            m_previous = Cursor.Current;
            Cursor.Current = cursor;
        }

        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            Cursor.Current = m_previous;
        }
    }
}
