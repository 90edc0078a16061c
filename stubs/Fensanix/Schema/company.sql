-- Stand-in of the host programs' company database (the ERP's and the WMS's tables), created in a new company file.
-- Only the columns that the project's SQL and the stand-ins read or write; the project's own tables and views come
-- from its installer scripts.

-- The framework's own tables
CREATE TABLE [TORDENIA_EXTENSION] ([Code] VARCHAR(50) PRIMARY KEY
    , [Name] VARCHAR(254)
    , [ExtensionTypeCode] VARCHAR(20)
    , [Type] VARCHAR(254)
);
CREATE TABLE [TORDENIA_EXTENSION_PARAMETER] ([Code] VARCHAR(50) PRIMARY KEY
    , [Name] VARCHAR(254)
    , [ExtensionCode] VARCHAR(50)
    , [ConvertorCode] VARCHAR(20)
    , [DefaultValue] VARCHAR(254)
    , [GeneralParameterCode] VARCHAR(50)
);
CREATE TABLE [TORDENIA_CONFIG] ([Code] VARCHAR(50) PRIMARY KEY
    , [Name] VARCHAR(254)
    , [ConvertorCode] VARCHAR(20)
    , [IsSystemConfig] VARCHAR(1)
    , [ConfigValue] VARCHAR(254)
);
CREATE TABLE [TORDENIA_CONVERTOR] ([Code] VARCHAR(20) PRIMARY KEY
    , [Name] VARCHAR(100)
    , [DataType] VARCHAR(20)
);
INSERT INTO [TORDENIA_CONVERTOR] VALUES ('CONVSTR', 'String', 'String'), ('CONVBOOL', 'Boolean', 'Boolean'), ('CONVINT', 'Integer', 'Int32'), ('CONVDEC', 'Decimal', 'Double');
CREATE TABLE [TORDENIA_WFSC] ([InternalKey] INTEGER PRIMARY KEY
    , [Name] VARCHAR(100)
    , [ExecutionType] VARCHAR(20)
);
CREATE TABLE [USER_FIELD] ([TableName] VARCHAR(50)
    , [FieldName] VARCHAR(50)
    , [Description] VARCHAR(254)
    , [FieldType] VARCHAR(20)
    , [Size] INTEGER
    , [DefaultValue] VARCHAR(254)
    , [Mandatory] VARCHAR(1)
    , [ValidValues] VARCHAR(1000)
);
CREATE UNIQUE INDEX [USER_FIELD_KEY] ON [USER_FIELD] ([TableName], [FieldName]);
CREATE TABLE [USER_TABLE] ([TableName] VARCHAR(50) PRIMARY KEY
    , [Description] VARCHAR(254)
    , [TableType] VARCHAR(20)
);
CREATE TABLE [USER_OBJECT] ([Code] VARCHAR(50) PRIMARY KEY
    , [TableName] VARCHAR(50)
    , [Name] VARCHAR(254)
    , [CanFind] VARCHAR(1)
    , [CanCreateDefaultForm] VARCHAR(1)
    , [Fields] VARCHAR(1000)
);
CREATE TABLE [USER_PERMISSION] ([Code] VARCHAR(50) PRIMARY KEY
    , [Name] VARCHAR(254)
    , [FormType] VARCHAR(50)
    , [Options] VARCHAR(20)
    , [ParentCode] VARCHAR(50)
    , [IsFolder] VARCHAR(1)
);

-- The ERP's tables
CREATE TABLE [OITM] ([ItemCode] VARCHAR(50) PRIMARY KEY
    , [ItemName] VARCHAR(200)
    , [InventoryUom] VARCHAR(20)
    , [HasSapSerialNumber] VARCHAR(1)
    , [HasSerialNumber] VARCHAR(1)
    , [TrackLocationSerialNumber] VARCHAR(1)
    , [FirmCode] INTEGER
    , [HasBatchNumber] VARCHAR(1) DEFAULT 'N'
    , [HasSecondBatchNumber] VARCHAR(1) DEFAULT 'N'
    , [HasBestBeforeDate] VARCHAR(1) DEFAULT 'N'
    , [CardCode] VARCHAR(15)
    , [ShelfLife] INTEGER
    , [DfltWH] VARCHAR(8)
);
CREATE TABLE [OCRD] ([CardCode] VARCHAR(15) PRIMARY KEY
    , [CardName] VARCHAR(100)
    , [CardType] VARCHAR(1)
    , [GlblLocNum] VARCHAR(50)
    , [CntctPrsn] VARCHAR(90)
    , [frozenFor] VARCHAR(1)
    , [ListNum] INTEGER
    , [LicTradNum] VARCHAR(32)
    , [ShipToDef] VARCHAR(50)
);
CREATE TABLE [ORDR] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [ObjType] VARCHAR(20) DEFAULT '17'
    , [CardName] VARCHAR(100)
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [CntctCode] INTEGER
    , [U_TORDENIA_DR_COLLI] INTEGER
    , [DocStatus] VARCHAR(1)
    , [Comments] VARCHAR(254)
    , [LicTradNum] VARCHAR(32)
    , [TrnspCode] INTEGER
    , [PartSupply] VARCHAR(1)
    , [PickRmrk] VARCHAR(254)
    , [GroupNum] INTEGER
    , [LangCode] INTEGER
    , [U_TORDENIA_MOV_TIME01] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME02] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME03] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME04] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME05] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME06] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME07] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME08] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME09] VARCHAR(50)
    , [U_TORDENIA_MOV_TIME10] VARCHAR(50)
    , [U_MOV_CUST_CAT] VARCHAR(50)
    , [U_CUSTFLD1] VARCHAR(254)
    , [U_CUSTFLD2] VARCHAR(254)
    , [U_CUSTFLD3] VARCHAR(254)
    , [U_CUSTFLD4] VARCHAR(254)
    , [U_CUSTFLD5] VARCHAR(254)
    , [U_CUSTFLD6] VARCHAR(254)
    , [U_CUSTFLD7] VARCHAR(254)
    , [U_CUSTFLD8] VARCHAR(254)
    , [U_CUSTFLD9] VARCHAR(254)
    , [U_CUSTFLD10] VARCHAR(254)
);
CREATE TABLE [RDR1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [ObjType] VARCHAR(20) DEFAULT '17'
    , [FreeTxt] VARCHAR(100)
    , [Dscription] VARCHAR(200)
    , [unitMsr] VARCHAR(100)
    , [PriceBefDi] REAL
    , [DiscPrcnt] REAL
    , [VatPrcnt] REAL
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_SPNR] VARCHAR(254)
    , [LineStatus] VARCHAR(1)
    , [OpenQty] REAL
    , [WhsCode] VARCHAR(8)
    , [ShipDate] DATETIME
    , [VatGroup] VARCHAR(8)
    , [U_TORDENIA_SHLF] INTEGER
);
CREATE UNIQUE INDEX [RDR1_KEY] ON [RDR1] ([DocEntry], [LineNum]);
CREATE TABLE [POR1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [WhsCode] VARCHAR(8)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_SENU] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [POR1_KEY] ON [POR1] ([DocEntry], [LineNum]);
CREATE TABLE [ODLN] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [CardName] VARCHAR(100)
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [U_TORDENIA_MOV_TXT01] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT02] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT04] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT05] VARCHAR(50)
    , [TrnspCode] INTEGER
    , [U_TORDENIA_DR_NAM2] VARCHAR(100)
    , [U_TORDENIA_DR_ADR2] VARCHAR(254)
    , [U_TORDENIA_DR_EREM] VARCHAR(254)
    , [U_MOV_SIS_TRACKNR] VARCHAR(100)
    , [U_MOV_SIS_CARRIER] VARCHAR(100)
    , [U_TORDENIA_MOV_TXT03] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT06] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT07] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT08] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT09] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT10] VARCHAR(50)
);
-- KitLineNum: on a kit component line, the LineNum of its kit (sales item) line in the same delivery.
CREATE TABLE [DLN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ObjType] VARCHAR(20) DEFAULT '15'
    , [VisOrder] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [KitLineNum] INTEGER
    , [Dscription] VARCHAR(200)
    , [unitMsr] VARCHAR(100)
    , [FreeTxt] VARCHAR(100)
    , [BaseType] INTEGER
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BAT2] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_LUID] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
    , [U_TORDENIA_DR_BAT_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [DLN1_KEY] ON [DLN1] ([DocEntry], [LineNum]);
CREATE TABLE [OBTN] ([AbsEntry] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [DistNumber] VARCHAR(36)
    , [ExpDate] DATETIME
);

-- The WMS's tables
CREATE TABLE [TORDENIA_INLD] ([InternalKey] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [BaseType] VARCHAR(20)
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [CardCode] VARCHAR(15)
    , [CardName] VARCHAR(100)
    , [InventoryLockingLevel] VARCHAR(20)
    , [InventoryLockStatusCode] VARCHAR(20)
    , [ItemTransactionalInfoKey] INTEGER
    , [LogUnitIdentKey] INTEGER
    , [TordeniaWhsCode] VARCHAR(20)
    , [QualityStatusCode] VARCHAR(20)
);
CREATE TABLE [TORDENIA_LUID] ([InternalKey] INTEGER PRIMARY KEY
    , [SSCC] VARCHAR(50)
    , [SupplierLogisticUnitID] VARCHAR(50)
);
CREATE TABLE [TORDENIA_ITRI] ([InternalKey] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [BatchNumber] VARCHAR(36)
    , [InternalBatchNumber] VARCHAR(36)
    , [BestBeforeDate] DATETIME
);
-- Stock: one row per item, storage location, quality status, batch (ITRI) and logistic unit.
CREATE TABLE [TORDENIA_INVE] ([InternalKey] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [StorLocCode] VARCHAR(50)
    , [QualityStatusCode] VARCHAR(20)
    , [ItemTransactionalInfoKey] INTEGER
    , [LogUnitIdentKey] INTEGER
    , [Quantity] REAL
    , [Uom] VARCHAR(20)
);
-- Replenishment settings of an item on a storage location.
CREATE TABLE [TORDENIA_LOCATION_ITEM] ([StorLocCode] VARCHAR(50)
    , [ItemCode] VARCHAR(50)
    , [MinQuantity] REAL
    , [MaxQuantity] REAL
    , [ReplenishQuantity] REAL
);
CREATE UNIQUE INDEX [TORDENIA_LOCATION_ITEM_KEY] ON [TORDENIA_LOCATION_ITEM] ([StorLocCode], [ItemCode]);
-- Move orders (header, lines). Status N = new, not picked; C = closed.
CREATE TABLE [TORDENIA_MOHE] ([DocEntry] INTEGER PRIMARY KEY
    , [DueDate] DATETIME
    , [MoveOrderStatus] VARCHAR(1)
    , [MoveOrderType] VARCHAR(50)
    , [Priority] INTEGER
    , [FromTordeniaWhsCode] VARCHAR(20)
    , [ToTordeniaWhsCode] VARCHAR(20)
);
CREATE TABLE [TORDENIA_MOLI] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [MoveOrderLineStatus] VARCHAR(1)
    , [ItemCode] VARCHAR(50)
    , [ItemDescription] VARCHAR(200)
    , [QualityStatusCode] VARCHAR(20)
    , [Quantity] REAL
    , [Uom] VARCHAR(20)
    , [QuantityPerUom] REAL
    , [ItemTransactionalInfoKey] INTEGER
    , [SourceStorageLocationCode] VARCHAR(50)
    , [SourceLogisticUnitIdentKey] INTEGER
    , [DestinationStorageLocationCode] VARCHAR(50)
    , [DestinationLogisticUnitIdentKey] INTEGER
);
CREATE UNIQUE INDEX [TORDENIA_MOLI_KEY] ON [TORDENIA_MOLI] ([DocEntry], [LineNum]);
-- Pick list lines. LineStatus N = not picked yet; C = closed.
CREATE TABLE [TORDENIA_PLLI] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [LineStatus] VARCHAR(1)
    , [ItemCode] VARCHAR(50)
    , [StorLocCode] VARCHAR(50)
    , [Quantity] REAL
);
CREATE UNIQUE INDEX [TORDENIA_PLLI_KEY] ON [TORDENIA_PLLI] ([DocEntry], [LineNum]);
-- Other packings an item is handled in, with the number of items per packing.
CREATE TABLE [TORDENIA_ITEM_PACKING] ([ItemCode] VARCHAR(50)
    , [PackingCode] VARCHAR(20)
    , [QuantityPerPacking] REAL
);
CREATE UNIQUE INDEX [TORDENIA_ITEM_PACKING_KEY] ON [TORDENIA_ITEM_PACKING] ([ItemCode], [PackingCode]);
-- The warehouse structure: warehouses, zones and storage locations, each with the WMS warehouse it lies in; a
-- warehouse row also names the ERP warehouse it stands for.
-- Warehouse structure: warehouses, zones and storage locations, each with the WMS warehouse it lies in.
CREATE TABLE [TORDENIA_OSE] ([Code] VARCHAR(50) PRIMARY KEY
    , [TordeniaWhsCode] VARCHAR(20)
    , [SboWhsCode] VARCHAR(8)
    , [IsLostAndFound] VARCHAR(1)
    , [DisallowAllocation] VARCHAR(1)
);
-- Move-order priorities; new move orders get the default one.
CREATE TABLE [TORDENIA_PRIORITY] ([Code] VARCHAR(20) PRIMARY KEY
    , [Sequence] INTEGER
    , [IsDefault] VARCHAR(1)
);
INSERT INTO [TORDENIA_PRIORITY] VALUES ('NORMAL', 50, 'Y');
-- Moves (header, lines): stock moved between locations, logistic units or quality statuses.
CREATE TABLE [TORDENIA_MVHE] ([DocEntry] INTEGER PRIMARY KEY
    , [DocDate] DATETIME
);
CREATE TABLE [TORDENIA_MVLI] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [QuantityPerUom] REAL
    , [Uom] VARCHAR(20)
    , [ItemTransactionalInfoKey] INTEGER
    , [SrcQualityStatusCode] VARCHAR(20)
    , [SrcLogUnitIdentKey] INTEGER
    , [SrcStorLocCode] VARCHAR(50)
    , [DestQualityStatusCode] VARCHAR(20)
    , [DestLogUnitIdentKey] INTEGER
    , [DestStorLocCode] VARCHAR(50)
    , [ReasonCode] VARCHAR(20)
    , [ReasonFreeText] VARCHAR(254)
    , [Dscription] VARCHAR(200)
    , [BaseType] VARCHAR(20)
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
);
CREATE UNIQUE INDEX [TORDENIA_MVLI_KEY] ON [TORDENIA_MVLI] ([DocEntry], [LineNum]);
-- Inventory detail: the stock a document line (BaseType, BaseEntry, BaseLine) brought in.
CREATE TABLE [TORDENIA_INVD] ([InternalKey] INTEGER PRIMARY KEY
    , [BaseType] VARCHAR(20)
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [ItemCode] VARCHAR(50)
    , [ItemTransactionalInfoKey] INTEGER
    , [LogUnitIdentKey] INTEGER
    , [StorLocCode] VARCHAR(50)
    , [Quantity] REAL
    , [QuantityPerUom] REAL
);
-- Serial numbers (InStock Y/N) and their links to document lines.
CREATE TABLE [TORDENIA_SERIAL_NUMBER] ([InternalKey] INTEGER PRIMARY KEY
    , [SerialNumber] VARCHAR(100)
    , [ItemCode] VARCHAR(50)
    , [ItemTransactionalInfoKey] INTEGER
    , [LogUnitIdentKey] INTEGER
    , [Information1] VARCHAR(254)
    , [Information2] VARCHAR(254)
    , [InStock] VARCHAR(1)
);
CREATE TABLE [TORDENIA_SERIAL_NUMBER_LINK] ([InternalKey] INTEGER PRIMARY KEY
    , [SerialKey] INTEGER
    , [BaseType] VARCHAR(20)
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
);
-- Interface monitor: one entry per interfaced document, with a line per attempt.
CREATE TABLE [TORDENIA_INTF_MONITOR] ([DocEntry] INTEGER PRIMARY KEY
    , [InterfaceStatus] VARCHAR(2)
    , [Direction] VARCHAR(3)
    , [InterfaceTypeCode] VARCHAR(20)
    , [LinkedDocEntry] INTEGER
    , [NumberOfRetries] INTEGER
    , [FileName] VARCHAR(254)
);
CREATE TABLE [TORDENIA_INTF_MONITOR_LINE] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [CreateDateTime] DATETIME
    , [ProcessType] VARCHAR(5)
    , [Message] TEXT
);
CREATE UNIQUE INDEX [TORDENIA_INTF_MONITOR_LINE_KEY] ON [TORDENIA_INTF_MONITOR_LINE] ([DocEntry], [LineNum]);
-- The host's standard configs: IM_O_PTH is the folder of the despatch and air-waybill files; SN_UPPER (Y/N) whether
-- serial numbers are always entered in upper case.
INSERT INTO [TORDENIA_CONFIG] VALUES ('IM_O_PTH', 'Output path', 'CONVSTR', 'Y', 'C:\Fensanix\Interface\Out');
INSERT INTO [TORDENIA_CONFIG] VALUES ('SN_UPPER', 'Serial numbers always in upper case', 'CONVBOOL', 'Y', 'N');
CREATE TABLE [RDR12] ([DocEntry] INTEGER PRIMARY KEY
    , [StreetB] VARCHAR(100)
    , [StreetS] VARCHAR(100)
    , [StreetNoB] VARCHAR(100)
    , [StreetNoS] VARCHAR(100)
    , [CityB] VARCHAR(100)
    , [CityS] VARCHAR(100)
    , [ZipCodeB] VARCHAR(20)
    , [ZipCodeS] VARCHAR(20)
    , [CountryB] VARCHAR(3)
    , [CountryS] VARCHAR(3)
    , [GlbLocNumB] VARCHAR(50)
    , [GlbLocNumS] VARCHAR(50)
    , [ContactS] VARCHAR(100)
    , [CardNameB] VARCHAR(100)
    , [ContactB] VARCHAR(100)
);
CREATE TABLE [OCPR] ([CntctCode] INTEGER PRIMARY KEY
    , [CardCode] VARCHAR(15)
    , [Name] VARCHAR(50)
);
-- Pick list proposal lines: the document line (BaseType, BaseEntry, BaseLine) a pick list line comes from.
CREATE TABLE [TORDENIA_PLPL] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [BaseType] VARCHAR(20)
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
);
CREATE UNIQUE INDEX [TORDENIA_PLPL_KEY] ON [TORDENIA_PLPL] ([DocEntry], [LineNum]);
-- Link of a pick list line to the move line that picked it.
CREATE TABLE [TORDENIA_LPLM] ([PickListDocEntry] INTEGER
    , [PickListLineNum] INTEGER
    , [MoveDocEntry] INTEGER
    , [MoveLineNum] INTEGER
);

-- Ship-to address of a delivery.
CREATE TABLE [DLN12] ([DocEntry] INTEGER PRIMARY KEY
    , [StreetS] VARCHAR(100)
    , [StreetNoS] VARCHAR(100)
    , [ZipCodeS] VARCHAR(20)
    , [CityS] VARCHAR(100)
    , [CountryS] VARCHAR(3)
);
CREATE TABLE [OSHP] ([TrnspCode] INTEGER PRIMARY KEY
    , [TrnspName] VARCHAR(40)
);
-- Payment terms and contact persons.
CREATE TABLE [OCTG] ([GroupNum] INTEGER PRIMARY KEY
    , [PymntGroup] VARCHAR(100)
);
-- Manufacturers (the vendor code of a goods receipt).
CREATE TABLE [OMRC] ([FirmCode] INTEGER PRIMARY KEY
    , [FirmName] VARCHAR(100)
);
CREATE TABLE [OPDN] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [Comments] VARCHAR(254)
);
CREATE TABLE [PDN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [Quantity] REAL
    , [unitMsr] VARCHAR(100)
    , [WhsCode] VARCHAR(8)
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BAT2] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [PDN1_KEY] ON [PDN1] ([DocEntry], [LineNum]);
-- Sales invoices and credit notes, with their ship-to (S) and bill-to (B) addresses.
CREATE TABLE [OINV] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [CardName] VARCHAR(100)
    , [CntctCode] INTEGER
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [DocCur] VARCHAR(3)
    , [LicTradNum] VARCHAR(32)
    , [GroupNum] INTEGER
    , [Comments] VARCHAR(254)
    , [DocTotal] REAL
    , [VatSum] REAL
    , [DiscSum] REAL
    , [U_TORDENIA_DR_IMSC] VARCHAR(15)
);
CREATE TABLE [INV1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [unitMsr] VARCHAR(100)
    , [Quantity] REAL
    , [PriceBefDi] REAL
    , [DiscPrcnt] REAL
    , [Price] REAL
    , [LineTotal] REAL
    , [VatPrcnt] REAL
    , [VatSum] REAL
    , [BaseType] INTEGER
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [BaseRef] VARCHAR(16)
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_RSNC] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
    , [U_TORDENIA_DR_BAT_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [INV1_KEY] ON [INV1] ([DocEntry], [LineNum]);
CREATE TABLE [INV12] ([DocEntry] INTEGER PRIMARY KEY
    , [StreetS] VARCHAR(100)
    , [ZipCodeS] VARCHAR(20)
    , [CityS] VARCHAR(100)
    , [CountryS] VARCHAR(3)
    , [StreetB] VARCHAR(100)
    , [ZipCodeB] VARCHAR(20)
    , [CityB] VARCHAR(100)
    , [CountryB] VARCHAR(3)
);
CREATE TABLE [ORIN] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [CardName] VARCHAR(100)
    , [CntctCode] INTEGER
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [DocCur] VARCHAR(3)
    , [LicTradNum] VARCHAR(32)
    , [GroupNum] INTEGER
    , [Comments] VARCHAR(254)
    , [DocTotal] REAL
    , [VatSum] REAL
    , [DiscSum] REAL
    , [U_TORDENIA_DR_IMSC] VARCHAR(15)
);
CREATE TABLE [RIN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [unitMsr] VARCHAR(100)
    , [Quantity] REAL
    , [PriceBefDi] REAL
    , [DiscPrcnt] REAL
    , [Price] REAL
    , [LineTotal] REAL
    , [VatPrcnt] REAL
    , [VatSum] REAL
    , [BaseType] INTEGER
    , [BaseEntry] INTEGER
    , [BaseLine] INTEGER
    , [BaseRef] VARCHAR(16)
    , [NoInvtryMv] VARCHAR(1) DEFAULT 'N'
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_RSNC] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
    , [U_TORDENIA_DR_BAT_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [RIN1_KEY] ON [RIN1] ([DocEntry], [LineNum]);
CREATE TABLE [RIN12] ([DocEntry] INTEGER PRIMARY KEY
    , [StreetS] VARCHAR(100)
    , [ZipCodeS] VARCHAR(20)
    , [CityS] VARCHAR(100)
    , [CountryS] VARCHAR(3)
    , [StreetB] VARCHAR(100)
    , [ZipCodeB] VARCHAR(20)
    , [CityB] VARCHAR(100)
    , [CountryB] VARCHAR(3)
);
-- Goods issues, goods receipts and warehouse transfers with their lines; the U_TORDENIA_* line fields are the WMS's
-- '|'-separated parts of a line (quantity, batch, best-before date yyyyMMdd, quality status) and its reason code.
CREATE TABLE [OIGE] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [DocDate] DATETIME
);
CREATE TABLE [IGE1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [Quantity] REAL
    , [unitMsr] VARCHAR(100)
    , [WhsCode] VARCHAR(8)
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_RSNC] VARCHAR(254)
);
CREATE UNIQUE INDEX [IGE1_KEY] ON [IGE1] ([DocEntry], [LineNum]);
CREATE TABLE [OIGN] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [DocDate] DATETIME
);
CREATE TABLE [IGN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [Quantity] REAL
    , [unitMsr] VARCHAR(100)
    , [WhsCode] VARCHAR(8)
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_RSNC] VARCHAR(254)
);
CREATE UNIQUE INDEX [IGN1_KEY] ON [IGN1] ([DocEntry], [LineNum]);
CREATE TABLE [OWTR] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [DocDueDate] DATETIME
);
CREATE TABLE [WTR1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [Quantity] REAL
    , [unitMsr] VARCHAR(100)
    , [FromWhsCod] VARCHAR(8)
    , [WhsCode] VARCHAR(8)
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_RSNC] VARCHAR(254)
);
CREATE UNIQUE INDEX [WTR1_KEY] ON [WTR1] ([DocEntry], [LineNum]);
-- Sales returns and their lines.
CREATE TABLE [ORDN] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [Comments] VARCHAR(254)
    , [DiscSum] REAL
    , [VatSum] REAL
    , [DocTotal] REAL
    , [U_TORDENIA_DR_IMSC] VARCHAR(15)
    , [U_TORDENIA_MOV_TRAC] VARCHAR(13)
    , [U_TORDENIA_MOV_TXT01] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT02] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT03] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT04] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT05] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT06] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT07] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT08] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT09] VARCHAR(50)
    , [U_TORDENIA_MOV_TXT10] VARCHAR(50)
);
CREATE TABLE [RDN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Dscription] VARCHAR(200)
    , [Quantity] REAL
    , [unitMsr] VARCHAR(100)
    , [PriceBefDi] REAL
    , [DiscPrcnt] REAL
    , [Price] REAL
    , [LineTotal] REAL
    , [VatPrcnt] REAL
    , [VatSum] REAL
    , [U_TORDENIA_QUAN] VARCHAR(254)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_QYSC] VARCHAR(254)
    , [U_TORDENIA_DR_SAL_LINENUM] INTEGER
    , [U_TORDENIA_DR_BAT_LINENUM] INTEGER
);
CREATE UNIQUE INDEX [RDN1_KEY] ON [RDN1] ([DocEntry], [LineNum]);
-- The batches (OBTN.AbsEntry) a document line moved; ObjType names the document: 59 goods receipt, 60 goods issue,
-- 67 warehouse transfer.
CREATE TABLE [DOCUMENT_LINE_BATCH] ([ObjType] VARCHAR(20)
    , [DocEntry] INTEGER
    , [LineNum] INTEGER
    , [AbsEntry] INTEGER
);
CREATE TABLE [OPLN] ([ListNum] INTEGER PRIMARY KEY
    , [ListName] VARCHAR(32)
);
CREATE TABLE [CRD1] ([CardCode] VARCHAR(15)
    , [Address] VARCHAR(50)
    , [AdresType] VARCHAR(1)
    , [Street] VARCHAR(100)
    , [StreetNo] VARCHAR(100)
    , [City] VARCHAR(100)
    , [ZipCode] VARCHAR(20)
    , [Country] VARCHAR(3)
);
CREATE UNIQUE INDEX [CRD1_KEY] ON [CRD1] ([CardCode], [Address], [AdresType]);
-- Reasons a move gives for a quality status change.
CREATE TABLE [TORDENIA_REASON] ([Code] VARCHAR(20) PRIMARY KEY
    , [Name] VARCHAR(100)
);
CREATE TABLE [OLNG] ([Code] INTEGER PRIMARY KEY
    , [ShortName] VARCHAR(10)
);
-- Purchase orders (lines in POR1).
CREATE TABLE [OPOR] ([DocEntry] INTEGER PRIMARY KEY
    , [CardCode] VARCHAR(15)
    , [NumAtCard] VARCHAR(100)
    , [DocDueDate] DATETIME
    , [Comments] VARCHAR(254)
    , [IsInterfaced] VARCHAR(1)
);
-- Incoming payments (DocType Customer) and the invoice lines they pay.
CREATE TABLE [ORCT] ([DocEntry] INTEGER PRIMARY KEY
    , [DocType] VARCHAR(20)
    , [CardCode] VARCHAR(15)
    , [CardName] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocCurrency] VARCHAR(3)
    , [TransferDate] DATETIME
    , [TransferSum] REAL
    , [TransferReference] VARCHAR(254)
);
CREATE TABLE [RCT2] ([DocEntry] INTEGER
    , [LineNum] INTEGER
);
CREATE UNIQUE INDEX [RCT2_KEY] ON [RCT2] ([DocEntry], [LineNum]);
