using System;
using System.Reflection;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects;
using System.Data.Common;

namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    /// <summary>
    /// Provides a service that gets the data for a custom table TordeniaMovPLCD.
    /// </summary>
    public class TordeniaMovPLCDProvider : TordeniaDataInternalKeyProvider<TordeniaMovPLCD>
    {
        /// <summary>
        /// Creates an instance of a provider.  
        /// </summary>
        public TordeniaMovPLCDProvider() : base()
        {
        }

        /// <summary>
        /// Unlike the parameterless constructor, this binds the provider to the given connection.
        /// </summary>
        public TordeniaMovPLCDProvider(TordeniaDbConnection conn) : base()
        {
            Connection = conn;
        }

	/// <summary>
	/// Only forwards to the base class.
	/// </summary>
	public override TordeniaMovPLCD GetNewBO()
	{
		return base.GetNewBO();
	}

    /// <summary>
    /// Checks whether a row exists for the provided identification codes.
    /// </summary>
    /// <returns>Always false.</returns>
    public Boolean RowExists(String pID, String pID2)
    {
        return false;
    }

        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
