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

-- 012 acronismng: the disk backup tasks (--reconfigure; a run sets last_backup; the text columns
-- are '' when unset), the long tasks that show a run's progress and their parameters, and the
-- sender of its e-mails.
CREATE TABLE diskbackuptasks (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	status ENUM('enabled', 'disabled') NOT NULL DEFAULT 'enabled',
	partitions VARCHAR(255) NOT NULL,
	storage_path VARCHAR(255) NOT NULL,
	storage_type VARCHAR(16) NOT NULL DEFAULT '',
	network_login VARCHAR(255) NOT NULL DEFAULT '',
	network_password VARCHAR(255) NOT NULL DEFAULT '',
	last_backup VARCHAR(32),
	incremental VARCHAR(8) NOT NULL DEFAULT '',
	compress_level VARCHAR(2) NOT NULL DEFAULT '',
	email VARCHAR(255) NOT NULL DEFAULT '',
	archive_password VARCHAR(255) NOT NULL DEFAULT '',
	schedule_type ENUM('daily', 'weekly', 'monthly_by_day', 'monthly_by_week') NOT NULL DEFAULT 'daily',
	start_time INT UNSIGNED,
	weekly_every INT UNSIGNED,
	weekly_weekdays VARCHAR(32),
	monthly_day INT UNSIGNED,
	monthly_week_number INT UNSIGNED,
	monthly_weekday INT UNSIGNED
);
CREATE TABLE longtasks (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(32) NOT NULL,
	title VARCHAR(255) NOT NULL DEFAULT '',
	status ENUM('not_started', 'started', 'cancel_pending', 'canceled', 'error', 'done') NOT NULL DEFAULT 'not_started',
	progress_text VARCHAR(255) NOT NULL DEFAULT '',
	progress_max INT NOT NULL DEFAULT 100,
	progress_value INT NOT NULL DEFAULT 0,
	start_time VARCHAR(32),
	owner_type INT NOT NULL DEFAULT 0,
	owner INT UNSIGNED NOT NULL DEFAULT 0,
	pid INT
);
CREATE TABLE longtaskparams (
	task_id INT UNSIGNED NOT NULL,
	param VARCHAR(64) NOT NULL,
	val TEXT,
	PRIMARY KEY (task_id, param)
);
INSERT IGNORE INTO misc (param, val) VALUES ('admin_email', 'admin@example.test');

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
