-- Stands in for SQL Server: the accounting program's system database. Workspaces 1 and 2 are tax payers, 3 is not.
CREATE TABLE __WorkSpace__(Id INT PRIMARY KEY, Name NVARCHAR(256) COLLATE NOCASE, MdbPath NVARCHAR(512) COLLATE NOCASE);
CREATE TABLE __TaxPayerWorkSpace__(WSId INT PRIMARY KEY);
INSERT INTO __WorkSpace__ VALUES
 (1, 'شرکت نمونه یک', 'C:\Tadbir\Data\Company1.mdb'),
 (2, 'شرکت نمونه دو', 'C:\Tadbir\Data\Company2.mdb'),
 (3, 'شرکت بدون مودیان', 'C:\Tadbir\Data\Company3.mdb');
INSERT INTO __TaxPayerWorkSpace__ VALUES (1), (2);
