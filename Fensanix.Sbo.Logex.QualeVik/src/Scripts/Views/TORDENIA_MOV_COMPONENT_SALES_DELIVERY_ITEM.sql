-- One row per kit component line of a delivery, with the line number and item of its kit (sales item) line.
DROP VIEW IF EXISTS [TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM]
GO
CREATE VIEW [TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM] AS
SELECT c.DocEntry, c.ObjType, k.LineNum AS SalesItemLineNum, k.ItemCode AS SalesItemItemCode,
    c.LineNum AS ComponentLineNum, c.Quantity AS ComponentQuantity, c.VisOrder
FROM [DLN1] c
INNER JOIN [DLN1] k ON k.DocEntry = c.DocEntry AND k.LineNum = c.KitLineNum
