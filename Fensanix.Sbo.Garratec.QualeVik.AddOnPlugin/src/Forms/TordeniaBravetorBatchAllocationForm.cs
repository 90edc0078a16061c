/*
 * Builds a modal form with a button that runs batch allocation and an OK button that is the form's
 * default. Initialize lays out both buttons and wires the click handler. The handler then runs one
 * allocation per click. It shows a wait cursor and a progress bar, opens a database connection and
 * hands it to the allocation provider. It reports success on the status bar. Cleanup of the
 * progress bar and the re-entry flag happens whether or not the allocation throws, and any
 * exception is not caught here.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using SAPbouiCOM;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Attributes;
using Fensanix.Foundation.SboGui.Controls;
using Fensanix.Foundation.WinGui;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.QualeVik.Providers;

namespace Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Forms
{
    /// <summary>
    /// The form type and menu UID must match TordeniaFormTypeQualeVik.BRAVETOR_BATCH_ALLOCATION and
    /// TordeniaMenuUIDQualeVik.DR_BATCH_ALLOCATIONMENU, or the menu entry and permission will not reach
    /// this form.
    /// </summary>
    [SboForm(SboFormLoadType.Menu, "TORDENIA_MOV_01", "TORDENIA_DR_BAAL")]
    public class TordeniaBravetorBatchAllocationForm : SboForm
    {
        /// <summary>
        /// These are the item UIDs for the form's controls, and BTN_OK_ID is also assigned as
        /// DefButton.
        /// </summary>
        private struct Defs
        {
            public const string BTN_ALLOCATE_BATCH = "TORDENIA_0001";
            public const string BTN_OK_ID = "1";
        }
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SboButton m_btnAllocateBatches;
        /// <summary>
        /// This is created per click and reset to null once disposed, so it is non-null only while
        /// a click is being handled.
        /// </summary>
        private SboProgressBar m_progressBar;
        private SboButton m_btnOk;

        /// <summary>
        /// This is true while an allocation runs, so that a repeated click returns at once instead
        /// of starting a second run.
        /// </summary>
        private bool m_isLocked;

        public TordeniaBravetorBatchAllocationForm(SboAddOn parent, string formUID, SboForm parentForm)
            : base(parent, formUID, parentForm)
        {
        }

        public TordeniaBravetorBatchAllocationForm(SboAddOn parent, SboForm parentForm)
            : base(parent, parentForm)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.FormMode = SboFormMode.Modal;
            this.Title = "Bravetor batch toewijzing";

            // Define margins and size to be the same as control's
            int top = 20;
            // Buttons are inset 20 on each side, so the allocate button is 230 - 40 = 190 wide.
            int clientWidth = 230;

            // Add Allocate Batches button
            this.m_btnAllocateBatches = Controls.Add<SboButton>(Defs.BTN_ALLOCATE_BATCH);
            this.m_btnAllocateBatches.Left = 20;
            this.m_btnAllocateBatches.Top = top;
            // top moves down one 30-pixel row, from 20 to 50, and later places the OK button and
            // sets the form height.
            top += 30;
            this.m_btnAllocateBatches.Width = clientWidth - 40;
            this.m_btnAllocateBatches.Height = 20;
            this.m_btnAllocateBatches.Caption = "Batch toewijzen";
            this.m_btnAllocateBatches.Click += new System.EventHandler<Fensanix.Foundation.SboGui.Controls.SboButtonEventArgs>(this.m_btnAllocateBatches_Click);

            // Add OK button
            this.m_btnOk = Controls.Add<SboButton>(Defs.BTN_OK_ID);
            this.m_btnOk.Left = 20;
            // The OK button goes one more row down, at 50 + 30 = 80. The client height set below,
            // 50 + 60 + 10 = 120, leaves 20 beneath its bottom edge at 100.
            this.m_btnOk.Top = top + 30;
            this.m_btnOk.Width = 80;
            this.m_btnOk.Height = 20;

            this.DefButton = Defs.BTN_OK_ID;

            // Reset the forms size to values most suitable for this form
            this.ClientSize = new System.Drawing.Size(
                clientWidth,
                top + 2 * 30 + 10
            );
        }

        void m_btnAllocateBatches_Click(object sender, Fensanix.Foundation.SboGui.Controls.SboButtonEventArgs e)
        {
            if (this.m_isLocked) return;

            this.m_isLocked = true;

            try
            {
                // The wait cursor is held by this using block, so it is released even when
                // allocation throws.
                using (new CursorHelper(System.Windows.Forms.Cursors.WaitCursor))
                {
                    // The progress bar is kept in the field rather than a local, so the finally
                    // block can stop it after a failure.
                    m_progressBar = this.Parent.Host.CreateProgressBar("Toewijzen van batches ...", 100, false);
                    using (var dbConnection = TordeniaDbConnectionMgr.GI.GetOpenDbConnection(TordeniaDbConnectionType.DbConnection))
                    {
                        // The value is set once to the midpoint of the 100 range and is not
                        // advanced again before the bar is stopped.
                        m_progressBar.Value = 50;
                        var provider = new TordeniaBatchAllocationProviderQualeVik(dbConnection);
                        provider.AllocateBatches();
                    }
                    // On the success path the bar is cleared before the status message, so the
                    // finally block finds null and skips it.
                    if (m_progressBar != null)
                    {
                        m_progressBar.Stop();
                        m_progressBar.Dispose();
                        m_progressBar = null;
                    }
                    // This is reached only if AllocateBatches returned normally. On a throw, no
                    // message is set and the exception leaves the handler.
                    base.Parent.SetStatusBarMessage("De batches zijn toegewezen.", SboStatusBarMessageTime.Long, SboStatusBarMessageType.Information);
                }
            }
            finally
            {
                // On a throw, this stops and releases the bar and clears the lock, so the button
                // works again.
                if (m_progressBar != null)
                {
                    m_progressBar.Stop();
                    m_progressBar.Dispose();
                    m_progressBar = null;
                }
                this.m_isLocked = false;
            }
        }
    }
}
