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
	pname VARCHAR(255) NOT NULL DEFAULT ''
);

-- 017 spammng (--check): the spam filter settings, server-wide (mailname '') and of each mailbox;
-- their white and black lists (color '': a server-wide pattern the mailbox opts out of) and their
-- other parameters by name (ok_language, ok_locale, trusted_network, report_text, max_mail, ...).
CREATE TABLE sa_conf (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	mailname VARCHAR(255) NOT NULL DEFAULT '',
	flt_enabled VARCHAR(8) NOT NULL DEFAULT '',
	rw_subject_tag VARCHAR(255) NOT NULL DEFAULT '',
	hits_required VARCHAR(16) NOT NULL DEFAULT '5'
);
CREATE TABLE sa_list (
	mailname VARCHAR(255) NOT NULL DEFAULT '',
	pattern VARCHAR(255) NOT NULL,
	color VARCHAR(8) NOT NULL DEFAULT ''
);
CREATE TABLE sa_param (
	conf_id INT UNSIGNED NOT NULL,
	name VARCHAR(255) NOT NULL,
	value VARCHAR(255) NOT NULL DEFAULT ''
);
