// Stand-in of the maker's add-on framework: the enums the plugin and its form use.
namespace Fensanix.Foundation.SboGui
{
    public enum SboStatusBarMessageTime { Long }

    public enum SboStatusBarMessageType { Information, Error }

    public enum SboUserPermissionOptions { ReadOnly }

    public enum SboItemEventType { FormLoad }

    public enum SboFormMode { Modal }
}

namespace Fensanix.Foundation.SboGui.Attributes
{
    public enum SboFormLoadType { Menu }
}
