/*
 * Loads inventory for FEFO replenishment. The query is built by SboCommands from the storage
 * location, warehouse, item, quality status codes, ordering and itriKey, using the connection's
 * DbTool. An internal command provider then runs it and maps the result into a
 * TordeniaInventoryView. The Connection must be set before the query method is called.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using System;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    public class TordeniaInventoryProviderQualeVik : SboProvider
    {
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TordeniaInventoryProviderQualeVik() : base() { }
        public TordeniaInventoryProviderQualeVik(TordeniaDbConnection conn) : base() { Connection = conn; }

        /// <summary>
        /// Gets the inventory for FEFO replenishment
        /// </summary>
        public TordeniaInventoryView GetInventoryForFEFOForReplenishment(String replenishStorLocCode, String tordeniaWarehouseCode, String itemCode, Collection<String> qualityStatusCodes, String orderBy, int? itriKey)
        {
            s_log.DebugFormat("Getting inventory for replenishment");

            var cmdProvider = new TordeniaCommandProviderInternal(Connection);
            var query = SboCommands.GetQueryInventoryForFEFOReplenishment(replenishStorLocCode, tordeniaWarehouseCode, itemCode, qualityStatusCodes, orderBy, itriKey, Connection.DbTool);
            return cmdProvider.RunQuery<TordeniaInventoryView>(query);
        }
    }
}
