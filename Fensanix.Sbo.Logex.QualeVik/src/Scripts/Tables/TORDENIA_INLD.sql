-- Marks the inventory lockings that the batch allocation made (Y).
ALTER TABLE [TORDENIA_INLD] ADD [U_MOV_BySystem] VARCHAR(1)
