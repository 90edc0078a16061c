-- The other packings of each item, with the number of items per packing.
DROP VIEW IF EXISTS [TORDENIA_MOV_ALTERNATE_PACKING]
GO
CREATE VIEW [TORDENIA_MOV_ALTERNATE_PACKING] AS
SELECT p.ItemCode, i.ItemName, p.PackingCode, p.QuantityPerPacking
FROM [TORDENIA_ITEM_PACKING] p
INNER JOIN [OITM] i ON i.ItemCode = p.ItemCode
