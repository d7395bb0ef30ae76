CREATE TABLE Concepts (code nvarchar(255), title nvarchar(4000))
