/*
 * Connects batch allocation to the add-on host. At startup it writes the form's user permission
 * inside a transaction scope, then registers the allocation form under the main license type. When
 * menus are built, it adds an entry for the form under an existing submenu. Permission failures
 * are caught, so later startup steps still run.
 */
using System;
using System.Reflection;
using System.Transactions;
using SAPbouiCOM;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Utilities;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Definitions;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Forms;
using Fensanix.Foundation.Data.Sbo;

namespace Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin
{
    public class TordeniaQualeVikAddOnPlugin : SboAddOnPlugin
    {
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// License type passed when registering the form; nothing here reassigns it, so it stays
        /// "AddOnUser".
        /// </summary>
        private string m_mainLicenseType = "AddOnUser";

        public TordeniaQualeVikAddOnPlugin(SboAddOn addOn) : base(addOn)
        {
        }

        public override void InitializePlugin()
        {
            base.InitializePlugin();
            // Permissions are registered before forms so the form's permission exists when
            // RegisterForms runs.
            AddUpdateUserPermissions();
            RegisterMenuItemEventActions();
            LoadMasterData();
            RegisterForms();
        }

        private void RegisterForms()
        {
            AddOn.RegisterSboForm(typeof(TordeniaBravetorBatchAllocationForm), m_mainLicenseType);

        }

        private void LoadMasterData()
        {
        }

        private void AddUpdateUserPermissions()
        {
            // Errors are logged and shown in the status bar instead of thrown, so InitializePlugin
            // goes on to register menus and forms even when the permission write fails.
            try
            {
                using (var scope = TordeniaDbConnection.GetNewTransactionScope())
                {
                    // Enlists the SBO connection in the ambient scope so the permission write
                    // commits or rolls back with the scope.
                    AddOn.SboConnection.EnlistTransaction(Transaction.Current);

                    // Ties the BATCH_ALLOCATION permission code to the allocation form's type with
                    // the ReadOnly option; the form type must match the one in the form's SboForm
                    // attribute.
                    AddOn.AddUpdateUserPermission(
                        TordeniaUserPermissionCodesQualeVik.BATCH_ALLOCATION,
                        "Bravetor batch allocation",
                        TordeniaFormTypeQualeVik.BRAVETOR_BATCH_ALLOCATION,
                        SboUserPermissionOptions.ReadOnly,
                        "TORDENIA_PR",
                        false);

                    // Without Complete the scope rolls back when disposed, discarding the
                    // permission change.
                    scope.Complete();
                }

            }
            catch (Exception ex)
            {
                s_log.Error(ex);
                // The {0} placeholder in the message is filled from the trailing argument,
                // ex.Message.
                this.AddOn.SetStatusBarMessage("Failed to add/update user permissions: {0}", SboStatusBarMessageTime.Long, SboStatusBarMessageType.Error, ex.Message);
            }
        }

        private void RegisterMenuItemEventActions()
        {
        }

        [System.CLSCompliant(false)]
        public override void AddMenuItems(Application application, MenuItem rootMenuItem, MenuItem addOnMenuItem)
        {
            base.AddMenuItems(application, rootMenuItem, addOnMenuItem);

            // The new entry is added only when the "TORDENIA_0031" submenu exists; otherwise nothing is
            // added and no error is raised.
            MenuItem modulesMenuItem = rootMenuItem.SubMenus.Exists("TORDENIA_0031") ? rootMenuItem.SubMenus.Item("TORDENIA_0031") : null;

            if (modulesMenuItem != null)
            {
                // This menu UID has to match the menu UID in the allocation form's SboForm
                // attribute for the entry to reach that form.
                SboApplicationHelper.AddMenuItem(application, modulesMenuItem, TordeniaMenuUIDQualeVik.DR_BATCH_ALLOCATIONMENU, "Bravetor batch toewijzing", BoMenuType.mt_STRING);
            }

        }

        public override void OnItemEvent(ApplicationItemEventArgs e)
        {
            // Only after-action FormLoad events pass this test, and then the switch on form type
            // has no cases, so no form type triggers any action.
            if (!e.ItemEventArgs.BeforeAction && e.ItemEventArgs.EventType == SboItemEventType.FormLoad)
            {
                switch (e.ItemEventArgs.FormType)
                {
                }
            }
        }
    }
}
