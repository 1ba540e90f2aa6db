-- The panel's database: only the tables and columns that the code reads or writes.
-- Loaded by stubs/setup into a new database; test rows belong to tests/.

-- General settings by name (PSAMySQLDatabase.getParam).
CREATE TABLE misc (
	param VARCHAR(245) NOT NULL PRIMARY KEY,
	val TEXT
);

-- 018 crontabmng: the scheduled backups (sync-domain-backup) and the names of their owners.
CREATE TABLE BackupsScheduled (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	obj_id INT UNSIGNED NOT NULL,
	obj_type ENUM('server', 'reseller', 'client', 'domain') NOT NULL,
	period INT UNSIGNED NOT NULL DEFAULT 86400,
	backup_day TINYINT NOT NULL DEFAULT 0,
	backup_time TIME NOT NULL DEFAULT '00:00:00',
	active ENUM('false', 'true') NOT NULL DEFAULT 'true'
);
CREATE TABLE clients (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	pname VARCHAR(255) NOT NULL DEFAULT ''
);
CREATE TABLE domains (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	displayName VARCHAR(255) NOT NULL DEFAULT ''
);
