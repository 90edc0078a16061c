// Stand-in of the ERP client's UI API: its namespace (the types are in Application.cs and Menus.cs).
namespace SAPbouiCOM { }
