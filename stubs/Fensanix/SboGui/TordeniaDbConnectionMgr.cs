// Stand-in of the maker's add-on framework: the connection manager that gives forms an open connection of the current add-on.
using System;
using Fensanix.Foundation.SboGui;

namespace Fensanix.Foundation.Data.Sbo
{
    public enum TordeniaDbConnectionType { DbConnection }

    public class TordeniaDbConnectionMgr
    {
        public static TordeniaDbConnectionMgr GI { get; } = new TordeniaDbConnectionMgr();

        /// <summary>A new open connection on the current add-on's connection string; the caller disposes it.</summary>
        public TordeniaDbConnection GetOpenDbConnection(TordeniaDbConnectionType type)
        {
            SboAddOn addOn = SboAddOn.Current ?? throw new InvalidOperationException("No add-on is running.");
            var connection = new SboConnection(addOn.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
