// Stand-in of the maker's add-on framework: the add-on a plugin runs in (connection, permissions, status bar, forms, menu picks).
using System;
using System.Collections.Generic;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.SboGui.Attributes;

namespace Fensanix.Foundation.SboGui
{
    public class SboStatusBarMessage
    {
        public SboStatusBarMessage(string text, SboStatusBarMessageTime time, SboStatusBarMessageType type)
        {
            Text = text;
            Time = time;
            Type = type;
        }

        public string Text { get; }
        public SboStatusBarMessageTime Time { get; }
        public SboStatusBarMessageType Type { get; }
        public override string ToString() => $"[{Type}] {Text}";
    }

    /// <summary>A form type registered by a plugin: the class, its form attribute and the licence type it needs.</summary>
    public class SboFormRegistration
    {
        public SboFormRegistration(Type formClass, SboFormAttribute attribute, string licenseType)
        {
            FormClass = formClass;
            Attribute = attribute;
            LicenseType = licenseType;
        }

        public Type FormClass { get; }
        public SboFormAttribute Attribute { get; }
        public string LicenseType { get; }
    }

    /// <summary>
    /// The add-on inside the ERP client: its company connection (the connection string the client hands over) and
    /// the client's Application. The last one constructed is the current add-on (TordeniaDbConnectionMgr uses it).
    /// </summary>
    public class SboAddOn : IDisposable
    {
        private readonly List<SboStatusBarMessage> m_statusBarMessages = new List<SboStatusBarMessage>();
        private readonly List<SboFormRegistration> m_forms = new List<SboFormRegistration>();

        public SboAddOn(string connectionString, SAPbouiCOM.Application application)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            Application = application ?? throw new ArgumentNullException(nameof(application));
            SboConnection = new SboConnection(connectionString);
            SboConnection.Open();
            Host = new SboAddOnHost();
            Application.MenuPicked += OnMenuPicked;
            Current = this;
        }

        /// <summary>The add-on constructed last.</summary>
        public static SboAddOn Current { get; private set; }

        public string ConnectionString { get; }
        public SAPbouiCOM.Application Application { get; }
        public SboConnection SboConnection { get; }
        public SboAddOnHost Host { get; }
        public IReadOnlyList<SboStatusBarMessage> StatusBarMessages => m_statusBarMessages;
        public IReadOnlyList<SboFormRegistration> RegisteredForms => m_forms;

        /// <summary>Shows the message (string.Format with the arguments when there are any); kept and written to the console.</summary>
        public void SetStatusBarMessage(string message, SboStatusBarMessageTime time, SboStatusBarMessageType type, params object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            var entry = new SboStatusBarMessage(text, time, type);
            m_statusBarMessages.Add(entry);
            Console.WriteLine("Status bar: " + entry);
        }

        /// <summary>Adds or updates the permission row (table USER_PERMISSION) through the add-on's connection.</summary>
        public void AddUpdateUserPermission(string code, string name, string formType, SboUserPermissionOptions options, string parentCode, bool isFolder)
        {
            new UserPermissionProvider(SboConnection).AddUpdate(code, name, formType, options, parentCode, isFolder);
        }

        /// <summary>Registers a form class carrying an SboFormAttribute; the licence type is asked when it is opened.</summary>
        public void RegisterSboForm(Type formType, string licenseType)
        {
            if (formType == null || !typeof(SboForm).IsAssignableFrom(formType))
                throw new ArgumentException("A registered form must derive from SboForm.", nameof(formType));
            var attribute = (SboFormAttribute)Attribute.GetCustomAttribute(formType, typeof(SboFormAttribute));
            if (attribute == null)
                throw new ArgumentException($"The form {formType.FullName} has no SboForm attribute.", nameof(formType));
            m_forms.RemoveAll(f => f.Attribute.FormType == attribute.FormType);
            m_forms.Add(new SboFormRegistration(formType, attribute, licenseType));
        }

        /// <summary>A picked menu entry opens the form registered for it, if the licence check allows.</summary>
        private void OnMenuPicked(SAPbouiCOM.MenuItem item)
        {
            SboFormRegistration registration = m_forms.FirstOrDefault(
                f => f.Attribute.LoadType == SboFormLoadType.Menu && f.Attribute.MenuUid == item.UID);
            if (registration == null)
                return;
            string refusal;
            if (!SboLicenseCheck.Allows(registration.LicenseType, out refusal))
            {
                SetStatusBarMessage("The form '{0}' cannot be opened: {1}", SboStatusBarMessageTime.Long, SboStatusBarMessageType.Error,
                    registration.Attribute.FormType, refusal);
                return;
            }
            var form = (SboForm)Activator.CreateInstance(registration.FormClass, this, (SboForm)null);
            form.Initialize();
        }

        public void Dispose()
        {
            Application.MenuPicked -= OnMenuPicked;
            SboConnection.Dispose();
            if (Current == this)
                Current = null;
        }
    }

    /// <summary>The stand-in licence check: no licence service is rebuilt, so it refuses every licence type.</summary>
    internal static class SboLicenseCheck
    {
        public static bool Allows(string licenseType, out string refusal)
        {
            refusal = $"no licence of type '{licenseType}' is available.";
            return false;
        }
    }

    /// <summary>The permission rows in the company table USER_PERMISSION.</summary>
    internal class UserPermissionProvider : SboProvider
    {
        public UserPermissionProvider(TordeniaDbConnection connection) : base(connection) { }

        public void AddUpdate(string code, string name, string formType, SboUserPermissionOptions options, string parentCode, bool isFolder)
        {
            bool exists = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM [USER_PERMISSION] WHERE [Code] = @p0", code)) > 0;
            string sql = exists
                ? "UPDATE [USER_PERMISSION] SET [Name] = @p1, [FormType] = @p2, [Options] = @p3, [ParentCode] = @p4, [IsFolder] = @p5 WHERE [Code] = @p0"
                : "INSERT INTO [USER_PERMISSION] ([Code], [Name], [FormType], [Options], [ParentCode], [IsFolder]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
            Execute(sql, code, name, formType, options.ToString(), parentCode, isFolder ? "Y" : "N");
        }
    }

    /// <summary>The client's services the add-on uses (the progress bar).</summary>
    public class SboAddOnHost
    {
        private readonly List<SboProgressBar> m_progressBars = new List<SboProgressBar>();

        public IReadOnlyList<SboProgressBar> ProgressBars => m_progressBars;

        public SboProgressBar CreateProgressBar(string text, int maximum, bool stoppable)
        {
            var bar = new SboProgressBar(text, maximum, stoppable);
            m_progressBars.Add(bar);
            return bar;
        }
    }

    public class SboProgressBar : IDisposable
    {
        public SboProgressBar(string text, int maximum, bool stoppable)
        {
            Text = text;
            Maximum = maximum;
            Stoppable = stoppable;
        }

        public string Text { get; }
        public int Maximum { get; }
        public bool Stoppable { get; }
        public int Value { get; set; }
        public bool IsStopped { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Stop() => IsStopped = true;

        public void Dispose()
        {
            IsStopped = true;
            IsDisposed = true;
        }
    }
}
