-- Stands in for SQL Server: the server's logins (name, password).
CREATE TABLE logins(name NVARCHAR(128) COLLATE NOCASE PRIMARY KEY, password NVARCHAR(128));
INSERT INTO logins VALUES ('sa', 'StandIn#2024');
