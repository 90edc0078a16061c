-- Table of business object TordeniaMovGSSC: logistic units grouped under one group id.
CREATE TABLE [TORDENIA_MOV_GSSC] (
    [InternalKey] INTEGER PRIMARY KEY,
    [GroupID] INTEGER,
    [LUID] INTEGER
)
