/*
 * Declares the stored shape of per-colli pick list data and adds no behaviour of its own. Each
 * property is a plain field-backed accessor whose column name comes from TordeniaMovPLCDTable, so
 * setters store values as given with no checks. The class attributes bind it to that table and
 * name TordeniaMovPLCDProvider as its business object provider.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.QualeVik.Providers;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects
{
	/// <summary>
	/// One row per colli on a pick list, holding the sales order, carrier, air waybill number,
	/// dimensions and weight. The key is the internal key inherited from TordeniaDataInternalKey, not
	/// the pick list entry, so one pick list may have many rows.
	/// </summary>
	[SboObjectType(TordeniaMovPLCDTable.NAME)]
	[SboTableDefinition(TordeniaMovPLCDTable.NAME)]
	[SboBusinessObject(typeof(TordeniaMovPLCDProvider), true, TordeniaBoStyleVersion = 2)]
	public class TordeniaMovPLCD : TordeniaDataInternalKey
	{
		/// <summary>
		/// Links the row to its pick list by DocEntry; the value is not a key, and several rows may
		/// hold the same one.
		/// </summary>
		private int m_PickListDocEntry;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.PickListDocEntry.NAME)]
		public int PickListDocEntry
		{
			get { return m_PickListDocEntry; }
			set { m_PickListDocEntry = value; }
		}
		private int m_SalesOrderDocEntry;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.SalesOrderDocEntry.NAME)]
		public int SalesOrderDocEntry
		{
			get { return m_SalesOrderDocEntry; }
			set { m_SalesOrderDocEntry = value; }
		}
		/// <summary>
		/// ColliID, Carrier and AWBNr are strings and read as null until set, unlike the numeric
		/// fields, which read as 0.
		/// </summary>
		private string m_ColliID;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.ColliID.NAME)]
		public string ColliID
		{
			get { return m_ColliID; }
			set { m_ColliID = value; }
		}
		private string m_Carrier;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Carrier.NAME)]
		public string Carrier
		{
			get { return m_Carrier; }
			set { m_Carrier = value; }
		}
		private string m_AWBNr;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.AWBNr.NAME)]
		public string AWBNr
		{
			get { return m_AWBNr; }
			set { m_AWBNr = value; }
		}
		/// <summary>
		/// Rate is the only nullable number, so null keeps a missing rate apart from a rate of
		/// zero.
		/// </summary>
		private double? m_Rate;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Rate.NAME)]
		public double? Rate
		{
			get { return m_Rate; }
			set { m_Rate = value; }
		}
		/// <summary>
		/// Width, Length and Height have no unit in code, and any double is accepted, including
		/// zero or negative values.
		/// </summary>
		private double m_Width;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Width.NAME)]
		public double Width
		{
			get { return m_Width; }
			set { m_Width = value; }
		}
		private double m_Length;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Length.NAME)]
		public double Length
		{
			get { return m_Length; }
			set { m_Length = value; }
		}
		private double m_Height;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Height.NAME)]
		public double Height
		{
			get { return m_Height; }
			set { m_Height = value; }
		}
		/// <summary>
		/// Weight is a non-nullable double, so an unset weight reads as 0 rather than as missing.
		/// </summary>
		private double m_Weight;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Weight.NAME)]
		public double Weight
		{
			get { return m_Weight; }
			set { m_Weight = value; }
		}
		/// <summary>
		/// PalletID is a plain int, so a colli with no pallet set reads as 0.
		/// </summary>
		private int m_PalletID;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.PalletID.NAME)]
		public int PalletID
		{
			get { return m_PalletID; }
			set { m_PalletID = value; }
		}
		/// <summary>
		/// Stored as a double, so fractional quantities are kept as given.
		/// </summary>
		private double m_Dg_Quantity;
		[SboColumnDefinition(TordeniaMovPLCDTable.Columns.Dg_Quantity.NAME)]
		public double Dg_Quantity
		{
			get { return m_Dg_Quantity; }
			set { m_Dg_Quantity = value; }
		}
	}
}
