-- One row per serial number picked on a pick list: the pick list's DocEntry, its sales order's customer (header),
-- the order (R_ reference columns) and the pick list line with its serial number (L_ line columns).
DROP VIEW IF EXISTS [TORDENIA_MOV_PICKLIST_SER]
GO
CREATE VIEW [TORDENIA_MOV_PICKLIST_SER] AS
SELECT l.DocEntry, o.CardCode, o.CardName, o.DocNum AS R_SalesOrder, o.NumAtCard AS R_OrderNumber,
    l.LineNum AS L_LineNum, l.ItemCode AS L_ItemCode, s.SerialNumber AS L_SerialNumber
FROM [TORDENIA_PLLI] l
INNER JOIN [TORDENIA_PLPL] p ON p.DocEntry = l.BaseEntry AND p.LineNum = l.BaseLine
INNER JOIN [ORDR] o ON o.DocEntry = p.BaseEntry AND o.ObjType = p.BaseType
INNER JOIN [TORDENIA_SERIAL_NUMBER_LINK] k ON k.BaseType = 'TORDENIA_PLHE' AND k.BaseEntry = l.DocEntry AND k.BaseLine = l.LineNum
INNER JOIN [TORDENIA_SERIAL_NUMBER] s ON s.InternalKey = k.SerialKey
