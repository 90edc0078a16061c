-- Per storage location and item: its replenishment settings, the quantity on the location, on open replenishment
-- move orders to it and on open pick lists from it, and how much to move there to fill it up to its maximum once it
-- is under its minimum (without and with the pick lists counted).
DROP VIEW IF EXISTS [TORDENIA_MOV_LOCATIONS_TO_REPLENISH]
GO
CREATE VIEW [TORDENIA_MOV_LOCATIONS_TO_REPLENISH] AS
SELECT q.StorLocCode, q.ItemCode, q.ItemTransactionalInfoKey, q.MinNumberOfItems, q.MaxNumberOfItems, q.ReplenishQty,
    q.QtyOnStorLoc, q.QtyOnRepOrder,
    CASE WHEN q.QtyOnStorLoc + q.QtyOnRepOrder < q.MinNumberOfItems
        THEN q.MaxNumberOfItems - q.QtyOnStorLoc - q.QtyOnRepOrder ELSE 0 END AS QtyToReplenish,
    q.PickListQuantity,
    CASE WHEN q.QtyOnStorLoc + q.QtyOnRepOrder - q.PickListQuantity < q.MinNumberOfItems
        THEN q.MaxNumberOfItems - q.QtyOnStorLoc - q.QtyOnRepOrder + q.PickListQuantity ELSE 0 END AS QtyToReplenishPickList
FROM (
    SELECT s.StorLocCode, s.ItemCode, CAST(NULL AS INTEGER) AS ItemTransactionalInfoKey,
        s.MinQuantity AS MinNumberOfItems, s.MaxQuantity AS MaxNumberOfItems, s.ReplenishQuantity AS ReplenishQty,
        COALESCE(i.Quantity, 0) AS QtyOnStorLoc, COALESCE(m.Quantity, 0) AS QtyOnRepOrder,
        COALESCE(p.Quantity, 0) AS PickListQuantity
    FROM [TORDENIA_LOCATION_ITEM] s
    LEFT JOIN (SELECT StorLocCode, ItemCode, SUM(Quantity) AS Quantity FROM [TORDENIA_INVE]
               GROUP BY StorLocCode, ItemCode) i
        ON i.StorLocCode = s.StorLocCode AND i.ItemCode = s.ItemCode
    LEFT JOIN (SELECT l.DestinationStorageLocationCode AS StorLocCode, l.ItemCode, SUM(l.Quantity) AS Quantity
               FROM [TORDENIA_MOLI] l INNER JOIN [TORDENIA_MOHE] h ON h.DocEntry = l.DocEntry
               WHERE h.MoveOrderType = 'MoveOrderStorageLocationReplenish' AND h.MoveOrderStatus <> 'C'
                   AND l.MoveOrderLineStatus <> 'C'
               GROUP BY l.DestinationStorageLocationCode, l.ItemCode) m
        ON m.StorLocCode = s.StorLocCode AND m.ItemCode = s.ItemCode
    LEFT JOIN (SELECT StorLocCode, ItemCode, SUM(Quantity) AS Quantity FROM [TORDENIA_PLLI]
               WHERE LineStatus = 'N' GROUP BY StorLocCode, ItemCode) p
        ON p.StorLocCode = s.StorLocCode AND p.ItemCode = s.ItemCode
) q
