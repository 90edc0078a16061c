using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects;
using System;
using System.Reflection;

namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    public class TordeniaMovGSSCProvider : TordeniaDataInternalKeyProvider<TordeniaMovGSSC>
    {
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TordeniaMovGSSCProvider() : base() { }

        public TordeniaMovGSSCProvider(TordeniaDbConnection conn)
            : base()
        {
            Connection = conn;
        }

        /// <summary>
        /// Only calls the base implementation, so new TordeniaMovGSSC objects come out exactly as the
        /// base provider creates them.
        /// </summary>
        public override TordeniaMovGSSC GetNewBO()
        {
            return base.GetNewBO();
        }

        /// <summary>
        /// Always returns false whatever IDs are passed, so callers never find an existing row
        /// through this method.
        /// </summary>
        public Boolean RowExists(String pID, String pID2)
        {
            return false;
        }
    }
}
