-- Stand-in for SQL Server: a hotel's PMS database, its departments and the GetDepartments procedure.
CREATE TABLE Departments (Description NVARCHAR(100), DepartmentId BIGINT, HotelId INT, Status INT);
CREATE TABLE Procedures (Name NVARCHAR(200), Body NVARCHAR(4000));
INSERT INTO Departments VALUES ('Bar', 3, 1, 1), ('Restaurant', 1, 1, 0), ('Spa', 8, 2, 0), ('Pool Bar', 4, 1, 1), ('Room Service', 5, 1, 0), ('Gym', 9, 2, 1);
INSERT INTO Procedures VALUES ('pms.GetDepartments', 'SELECT Description, DepartmentId FROM Departments WHERE HotelId = @hotelid AND Status = @status');
