-- Table of business object TordeniaMovPLCD: the collis of a pick list with carrier, air waybill number and sizes.
CREATE TABLE [TORDENIA_MOV_PLCD] (
    [InternalKey] INTEGER PRIMARY KEY,
    [PickListDocEntry] INTEGER,
    [SalesOrderDocEntry] INTEGER,
    [ColliID] VARCHAR(50),
    [Carrier] VARCHAR(50),
    [AWBNr] VARCHAR(50),
    [Rate] REAL,
    [Width] REAL,
    [Length] REAL,
    [Height] REAL,
    [Weight] REAL,
    [PalletID] INTEGER,
    [Dg_Quantity] REAL
)
