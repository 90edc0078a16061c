using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.QualeVik.Providers;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects
{
	/// <summary>
	/// Shares the TordeniaMovPLCD provider rather than having its own; a row links one logistic unit
	/// (LUID) to a group, and many rows may carry the same GroupID.
	/// </summary>
	[SboObjectType(TordeniaMovGSSCTable.NAME)]
	[SboTableDefinition(TordeniaMovGSSCTable.NAME)]
	[SboBusinessObject(typeof(TordeniaMovPLCDProvider), true, TordeniaBoStyleVersion = 2)]
	public class TordeniaMovGSSC : TordeniaDataInternalKey
	{
		private int m_GroupID;
		[SboColumnDefinition(TordeniaMovGSSCTable.Columns.GroupID.NAME)]
		public int GroupID
		{
			get { return m_GroupID; }
			set { m_GroupID = value; }
		}
		private int m_LUID;
		[SboColumnDefinition(TordeniaMovGSSCTable.Columns.LUID.NAME)]
		public int LUID
		{
			get { return m_LUID; }
			set { m_LUID = value; }
		}
	}
}
