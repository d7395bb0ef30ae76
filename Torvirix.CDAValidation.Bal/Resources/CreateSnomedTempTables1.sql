CREATE TABLE Concepts (ID nvarchar(255), EFFECTIVETIME nvarchar(255), ACTIVE nvarchar(255), MODULEID nvarchar(255), DEFINITIONSTATUSID nvarchar(255))
