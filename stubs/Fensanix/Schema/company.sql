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
    , [DfltWH] VARCHAR(8)
);
CREATE TABLE [OCRD] ([CardCode] VARCHAR(15) PRIMARY KEY
    , [CardName] VARCHAR(100)
    , [CardType] VARCHAR(1)
    , [CntctPrsn] VARCHAR(90)
    , [ShipToDef] VARCHAR(50)
);
CREATE TABLE [ORDR] ([DocEntry] INTEGER PRIMARY KEY
    , [DocNum] INTEGER
    , [CardCode] VARCHAR(15)
    , [NumAtCard] VARCHAR(100)
    , [DocDate] DATETIME
    , [DocDueDate] DATETIME
    , [CardName] VARCHAR(100)
    , [Comments] VARCHAR(254)
    , [LicTradNum] VARCHAR(32)
    , [TrnspCode] INTEGER
    , [CntctCode] INTEGER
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
    , [WhsCode] VARCHAR(8)
    , [unitMsr] VARCHAR(100)
    , [PriceBefDi] REAL
    , [DiscPrcnt] REAL
    , [VatGroup] VARCHAR(8)
    , [FreeTxt] VARCHAR(100)
    , [U_TORDENIA_BATC] VARCHAR(254)
    , [U_TORDENIA_BBDT] VARCHAR(254)
    , [U_TORDENIA_SPNR] VARCHAR(254)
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
);
-- KitLineNum: on a kit component line, the LineNum of its kit (sales item) line in the same delivery.
CREATE TABLE [DLN1] ([DocEntry] INTEGER
    , [LineNum] INTEGER
    , [ObjType] VARCHAR(20) DEFAULT '15'
    , [VisOrder] INTEGER
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
    , [KitLineNum] INTEGER
);
CREATE UNIQUE INDEX [DLN1_KEY] ON [DLN1] ([DocEntry], [LineNum]);
CREATE TABLE [OBTN] ([AbsEntry] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [DistNumber] VARCHAR(36)
    , [ExpDate] DATETIME
);
-- Ship-to (S) and bill-to (B) address of a sales order with its contact name; the bill-to party's name.
CREATE TABLE [RDR12] ([DocEntry] INTEGER PRIMARY KEY
    , [StreetS] VARCHAR(100)
    , [ZipCodeS] VARCHAR(20)
    , [CityS] VARCHAR(100)
    , [CountryS] VARCHAR(3)
    , [ContactS] VARCHAR(100)
    , [StreetB] VARCHAR(100)
    , [ZipCodeB] VARCHAR(20)
    , [CityB] VARCHAR(100)
    , [CountryB] VARCHAR(3)
    , [CardNameB] VARCHAR(100)
    , [ContactB] VARCHAR(100)
);
-- Business partner addresses (AdresType S = ship-to, B = bill-to), contact persons, shipping types, payment terms, languages.
CREATE TABLE [CRD1] ([CardCode] VARCHAR(15)
    , [Address] VARCHAR(50)
    , [AdresType] VARCHAR(1)
    , [Street] VARCHAR(100)
    , [ZipCode] VARCHAR(20)
    , [City] VARCHAR(100)
    , [Country] VARCHAR(3)
);
CREATE TABLE [OCPR] ([CntctCode] INTEGER PRIMARY KEY
    , [CardCode] VARCHAR(15)
    , [Name] VARCHAR(50)
);
CREATE TABLE [OSHP] ([TrnspCode] INTEGER PRIMARY KEY
    , [TrnspName] VARCHAR(40)
);
CREATE TABLE [OCTG] ([GroupNum] INTEGER PRIMARY KEY
    , [PymntGroup] VARCHAR(100)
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

-- The WMS's tables
CREATE TABLE [TORDENIA_INLD] ([InternalKey] INTEGER PRIMARY KEY
    , [ItemCode] VARCHAR(50)
    , [Quantity] REAL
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
