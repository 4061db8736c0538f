-- Stand-in for SQL Server: the POS database's tables that src/ reads and writes, with sample rows.
CREATE TABLE ProductCategories (Id BIGINT PRIMARY KEY, Description NVARCHAR(100));
CREATE TABLE Vat (Id BIGINT PRIMARY KEY, Description NVARCHAR(100));
CREATE TABLE Product (Id BIGINT PRIMARY KEY, Description NVARCHAR(100), ExtraDescription NVARCHAR(100), ProductCategoryId BIGINT);
CREATE TABLE PriceListDetail (Id BIGINT PRIMARY KEY, ProductId BIGINT, IngredientId BIGINT, VatId BIGINT REFERENCES Vat (Id));
CREATE TABLE HotelInfo (Id BIGINT PRIMARY KEY, HotelName NVARCHAR(100), ServerName NVARCHAR(100), DBUserName NVARCHAR(100), DBPassword NVARCHAR(100), DBName NVARCHAR(100), MPEHotel SMALLINT, HotelId INT);
CREATE TABLE TransferMappings (PmsDepartmentId NVARCHAR(50), PmsDepDescription NVARCHAR(100), ProductCategoryId BIGINT, HotelId BIGINT);
INSERT INTO ProductCategories VALUES (1, 'Drinks'), (2, 'Food');
INSERT INTO Vat VALUES (1, 'VAT 24%'), (2, 'VAT 13%'), (3, 'VAT 6%');
INSERT INTO Product VALUES (1, 'Coffee', 'Hot', 1), (2, 'Beer', 'Draught', 1), (3, 'Salad', 'Greek', 2);
INSERT INTO PriceListDetail VALUES (1, 1, NULL, 1), (2, 1, 7, NULL), (3, 2, NULL, 1), (4, 3, NULL, 2);
INSERT INTO HotelInfo VALUES (1, 'Sea View', '127.0.0.1', 'pms', 'secret', 'Pms', 1, 10), (2, 'Hill Top', '127.0.0.1', 'pms', 'secret', 'Pms', 2, 20);
INSERT INTO TransferMappings VALUES ('3', 'Bar', 1, 10), ('3', 'Bar', 1, 10), ('5', 'Room Service', 1, 10), ('3', 'Bar', 2, 10), ('3', 'Bar', 1, 20);
