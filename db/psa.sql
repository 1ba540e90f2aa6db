-- The panel's database: only the tables and columns that the code reads or writes.
-- Loaded by stubs/setup into a new database; test rows belong to tests/.

-- General settings by name (PSAMySQLDatabase.getParam).
CREATE TABLE misc (
	param VARCHAR(245) NOT NULL PRIMARY KEY,
	val TEXT
);
