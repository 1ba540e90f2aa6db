-- The panel's database: only the tables and columns that the code reads or writes.
-- Loaded by stubs/setup into a new database; test rows belong to tests/.

-- General settings by name (PSAMySQLDatabase.getParam).
CREATE TABLE misc (
	param VARCHAR(245) NOT NULL PRIMARY KEY,
	val TEXT
);

-- 030 checkdns: a domain (or alias) by name, and the IP addresses of its web service; 018: the
-- domain's display name.
CREATE TABLE domains (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL UNIQUE,
	displayName VARCHAR(255) NOT NULL DEFAULT '',
	htype VARCHAR(16),
	webspace_id INT UNSIGNED NOT NULL DEFAULT 0,
	cert_rep_id INT UNSIGNED,
	dns_zone_id INT UNSIGNED
);
CREATE TABLE domain_aliases (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL UNIQUE,
	dom_id INT UNSIGNED NOT NULL
);
CREATE TABLE domainservices (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	type VARCHAR(16) NOT NULL,
	ipCollectionId INT UNSIGNED
);
CREATE TABLE IpCollections (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE TABLE IpAddressesCollections (
	ipCollectionId INT UNSIGNED NOT NULL,
	ipAddressId INT UNSIGNED NOT NULL,
	PRIMARY KEY (ipCollectionId, ipAddressId)
);
CREATE TABLE ip_addresses (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ip_address VARCHAR(39) NOT NULL
);
CREATE TABLE dns_recs (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dns_zone_id INT UNSIGNED NOT NULL,
	host VARCHAR(255) NOT NULL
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
	tmpl_id INT UNSIGNED,
	pool_id INT UNSIGNED,
	pname VARCHAR(255) NOT NULL DEFAULT ''
);

-- 008 reconfigurator: the sites' and web users' system accounts (Check & Repair's Virtual Hosts
-- Security and Ownership), the repository entries that AppVault removes when nothing uses them, and
-- what uses them (certificates, templates, IP addresses; clients' templates and pools and domains'
-- certificates in their tables above).
CREATE TABLE sys_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	login VARCHAR(255) NOT NULL
);
CREATE TABLE hosting (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	sys_user_id INT UNSIGNED NOT NULL
);
CREATE TABLE web_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	sys_user_id INT UNSIGNED NOT NULL
);
CREATE TABLE ftp_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	sys_user_id INT UNSIGNED NOT NULL
);
CREATE TABLE Repository (
	rep_id INT UNSIGNED NOT NULL,
	component_id INT UNSIGNED NOT NULL,
	PRIMARY KEY (rep_id, component_id)
);
CREATE TABLE certificates (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE TABLE Templates (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY
);
