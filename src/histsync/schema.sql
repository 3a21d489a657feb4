CREATE TABLE Packages (UpdateId int PRIMARY KEY, TimeStamp datetime, Description nvarchar(max));
