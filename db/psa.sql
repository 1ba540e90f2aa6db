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
	cl_id INT UNSIGNED,
	guid VARCHAR(36),
	parentDomainId INT UNSIGNED NOT NULL DEFAULT 0,
	webspace_id INT UNSIGNED NOT NULL DEFAULT 0,
	cr_date DATE,
	status INT NOT NULL DEFAULT 0,
	webspace_status INT NOT NULL DEFAULT 0,
	cert_rep_id INT UNSIGNED,
	vendor_id INT UNSIGNED,
	description TEXT,
	resellerDescription TEXT,
	adminDescription TEXT,
	icpStatus INT NOT NULL DEFAULT 0,
	icpPermit VARCHAR(255),
	external_id VARCHAR(255),
	dns_zone_id INT UNSIGNED
);
CREATE TABLE domain_aliases (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL UNIQUE,
	displayName VARCHAR(255),
	status INT NOT NULL DEFAULT 0,
	mail VARCHAR(5) NOT NULL DEFAULT 'false',
	dns VARCHAR(5) NOT NULL DEFAULT 'false',
	web VARCHAR(5) NOT NULL DEFAULT 'false',
	seoRedirect VARCHAR(5) NOT NULL DEFAULT 'true',
	icpStatus INT NOT NULL DEFAULT 0,
	icpPermit VARCHAR(255),
	dns_zone_id INT UNSIGNED,
	dom_id INT UNSIGNED NOT NULL
);
CREATE TABLE domainservices (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	type VARCHAR(16) NOT NULL,
	status INT NOT NULL DEFAULT 0,
	parameters_id INT UNSIGNED,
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
	serviceNodeId INT UNSIGNED NOT NULL DEFAULT 1,
	mask VARCHAR(39),
	iface VARCHAR(255),
	ftps VARCHAR(5) NOT NULL DEFAULT 'false',
	ssl_certificate_id INT UNSIGNED,
	default_domain_id INT UNSIGNED NOT NULL DEFAULT 0,
	ip_address VARCHAR(39) NOT NULL
);
CREATE TABLE dns_recs (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dns_zone_id INT UNSIGNED NOT NULL,
	type VARCHAR(8) NOT NULL DEFAULT 'A',
	displayHost VARCHAR(255),
	val VARCHAR(255),
	displayVal VARCHAR(255),
	opt VARCHAR(255),
	external_id VARCHAR(255),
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
	login VARCHAR(255) NOT NULL DEFAULT '',
	type VARCHAR(16) NOT NULL DEFAULT 'client',
	parent_id INT UNSIGNED,
	pool_id INT UNSIGNED,
	guid VARCHAR(36),
	account_id INT UNSIGNED,
	limits_id INT UNSIGNED,
	perm_id INT UNSIGNED,
	tmpl_id INT UNSIGNED,
	vendor_id INT UNSIGNED,
	cr_date DATE,
	status INT NOT NULL DEFAULT 0,
	cname VARCHAR(255),
	email VARCHAR(255),
	phone VARCHAR(255),
	fax VARCHAR(255),
	address VARCHAR(255),
	city VARCHAR(255),
	state VARCHAR(255),
	pcode VARCHAR(255),
	country VARCHAR(2),
	locale VARCHAR(16),
	description TEXT,
	external_id VARCHAR(255),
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

-- 017 spammng (--check), 040 (spam_action): the spam filter settings, server-wide (mailname '') and of each mailbox;
-- their white and black lists (color '': a server-wide pattern the mailbox opts out of) and their
-- other parameters by name (ok_language, ok_locale, trusted_network, report_text, max_mail, ...).
CREATE TABLE sa_conf (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	mailname VARCHAR(255) NOT NULL DEFAULT '',
	flt_enabled VARCHAR(8) NOT NULL DEFAULT '',
	rw_subject_tag VARCHAR(255) NOT NULL DEFAULT '',
	hits_required VARCHAR(16) NOT NULL DEFAULT '5',
	spam_action VARCHAR(16) NOT NULL DEFAULT 'save'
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

-- 040 psa9dumpagent: the tables the dump agent reads (the panel's accounts, domains and their
-- services, mail, DNS, databases, templates and server settings); 041 psadumpagent's too.
CREATE TABLE accounts (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(32) NOT NULL DEFAULT 'plain',
	password TEXT
);
CREATE TABLE cl_param (
	cl_id INT UNSIGNED NOT NULL,
	param VARCHAR(245) NOT NULL,
	val TEXT,
	PRIMARY KEY (cl_id, param)
);
CREATE TABLE Cards (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	personalName VARCHAR(255),
	companyName VARCHAR(255),
	phone VARCHAR(255),
	fax VARCHAR(255),
	email VARCHAR(255),
	address VARCHAR(255),
	city VARCHAR(255),
	state VARCHAR(255),
	zip VARCHAR(255),
	country VARCHAR(2)
);
CREATE TABLE Limits (
	id INT UNSIGNED NOT NULL,
	limit_name VARCHAR(245) NOT NULL,
	value VARCHAR(255) NOT NULL,
	PRIMARY KEY (id, limit_name)
);
CREATE TABLE Permissions (
	id INT UNSIGNED NOT NULL,
	permission VARCHAR(245) NOT NULL,
	value VARCHAR(255) NOT NULL,
	PRIMARY KEY (id, permission)
);
CREATE TABLE Notes (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	text TEXT
);
CREATE TABLE dom_param (
	dom_id INT UNSIGNED NOT NULL,
	param VARCHAR(245) NOT NULL,
	val TEXT,
	PRIMARY KEY (dom_id, param)
);
CREATE TABLE hosting (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	sys_user_id INT UNSIGNED,
	www_root TEXT,
	`ssl` VARCHAR(5) NOT NULL DEFAULT 'false',
	sslRedirect VARCHAR(5) NOT NULL DEFAULT 'false',
	at_domains VARCHAR(5) NOT NULL DEFAULT 'true',
	webstat VARCHAR(16) NOT NULL DEFAULT 'none',
	certificate_id INT UNSIGNED NOT NULL DEFAULT 0,
	php VARCHAR(5) NOT NULL DEFAULT 'false',
	php_handler_id VARCHAR(255),
	ssi VARCHAR(5) NOT NULL DEFAULT 'false',
	ssi_html VARCHAR(5) NOT NULL DEFAULT 'false',
	cgi VARCHAR(5) NOT NULL DEFAULT 'false',
	perl VARCHAR(5) NOT NULL DEFAULT 'false',
	python VARCHAR(5) NOT NULL DEFAULT 'false',
	asp VARCHAR(5) NOT NULL DEFAULT 'false',
	asp_dot_net VARCHAR(5) NOT NULL DEFAULT 'false',
	managed_runtime_version VARCHAR(16),
	write_modify VARCHAR(5),
	webdeploy VARCHAR(5),
	max_connection INT,
	traffic_bandwidth INT
);
CREATE TABLE forwarding (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	redirect VARCHAR(255) NOT NULL,
	http_code INT NOT NULL DEFAULT 301
);
CREATE TABLE subdomains (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	displayName VARCHAR(255) NOT NULL,
	www_root TEXT NOT NULL
);
CREATE TABLE disk_usage (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	httpdocs BIGINT NOT NULL DEFAULT 0,
	httpsdocs BIGINT NOT NULL DEFAULT 0,
	subdomains BIGINT NOT NULL DEFAULT 0,
	web_users BIGINT NOT NULL DEFAULT 0,
	anonftp BIGINT NOT NULL DEFAULT 0,
	mysql_dbases BIGINT NOT NULL DEFAULT 0,
	mssql_dbases BIGINT NOT NULL DEFAULT 0,
	mailboxes BIGINT NOT NULL DEFAULT 0,
	maillists BIGINT NOT NULL DEFAULT 0
);
CREATE TABLE ClientsTraffic (
	cl_id INT UNSIGNED NOT NULL,
	date DATE NOT NULL,
	http_in BIGINT NOT NULL DEFAULT 0,
	http_out BIGINT NOT NULL DEFAULT 0,
	ftp_in BIGINT NOT NULL DEFAULT 0,
	ftp_out BIGINT NOT NULL DEFAULT 0,
	smtp_in BIGINT NOT NULL DEFAULT 0,
	smtp_out BIGINT NOT NULL DEFAULT 0,
	pop3_imap_in BIGINT NOT NULL DEFAULT 0,
	pop3_imap_out BIGINT NOT NULL DEFAULT 0,
	PRIMARY KEY (cl_id, date)
);
CREATE TABLE DomainsTraffic (
	dom_id INT UNSIGNED NOT NULL,
	date DATE NOT NULL,
	http_in BIGINT NOT NULL DEFAULT 0,
	http_out BIGINT NOT NULL DEFAULT 0,
	ftp_in BIGINT NOT NULL DEFAULT 0,
	ftp_out BIGINT NOT NULL DEFAULT 0,
	smtp_in BIGINT NOT NULL DEFAULT 0,
	smtp_out BIGINT NOT NULL DEFAULT 0,
	pop3_imap_in BIGINT NOT NULL DEFAULT 0,
	pop3_imap_out BIGINT NOT NULL DEFAULT 0,
	PRIMARY KEY (dom_id, date)
);
CREATE TABLE Subscriptions (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	object_id INT UNSIGNED NOT NULL,
	object_type VARCHAR(16) NOT NULL,
	locked VARCHAR(5) NOT NULL DEFAULT 'false',
	synchronized VARCHAR(5) NOT NULL DEFAULT 'true',
	custom VARCHAR(5) NOT NULL DEFAULT 'false',
	external_id VARCHAR(255)
);
CREATE TABLE SubscriptionProperties (
	subscription_id INT UNSIGNED NOT NULL,
	name VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (subscription_id, name)
);
CREATE TABLE PlansSubscriptions (
	subscription_id INT UNSIGNED NOT NULL,
	plan_id INT UNSIGNED NOT NULL,
	quantity INT NOT NULL DEFAULT 1,
	PRIMARY KEY (subscription_id, plan_id)
);
CREATE TABLE Templates (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	owner_id INT UNSIGNED NOT NULL DEFAULT 0,
	name VARCHAR(255) NOT NULL DEFAULT '',
	uuid VARCHAR(36) NOT NULL DEFAULT '',
	type VARCHAR(16) NOT NULL DEFAULT '',
	external_id VARCHAR(255)
);
CREATE TABLE TmplData (
	tmpl_id INT UNSIGNED NOT NULL,
	element VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (tmpl_id, element)
);
CREATE TABLE PlanItems (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	uuid VARCHAR(36) NOT NULL,
	classname VARCHAR(255),
	isVisible TINYINT NOT NULL DEFAULT 1,
	applicableToSubscription TINYINT NOT NULL DEFAULT 0,
	applicableToEmail TINYINT NOT NULL DEFAULT 0,
	applicableToSite TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE PlanItemProperties (
	plan_item_id INT UNSIGNED NOT NULL,
	name VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (plan_item_id, name)
);
CREATE TABLE ip_pool (
	id INT UNSIGNED NOT NULL,
	ip_address_id INT UNSIGNED NOT NULL,
	type VARCHAR(16) NOT NULL DEFAULT 'shared',
	PRIMARY KEY (id, ip_address_id)
);
CREATE TABLE Parameters (
	id INT UNSIGNED NOT NULL,
	parameter VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (id, parameter)
);
CREATE TABLE bigparameters (
	id INT UNSIGNED NOT NULL,
	parameter VARCHAR(245) NOT NULL,
	value MEDIUMTEXT,
	PRIMARY KEY (id, parameter)
);
CREATE TABLE certificates (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	pvt_key TEXT,
	cert TEXT,
	csr TEXT,
	ca_cert TEXT
);
CREATE TABLE Repository (
	rep_id INT UNSIGNED NOT NULL,
	component_id INT UNSIGNED NOT NULL,
	PRIMARY KEY (rep_id, component_id)
);
CREATE TABLE ServiceNodes (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ipAddress VARCHAR(255) NOT NULL
);
CREATE TABLE ServiceNodeConfiguration (
	serviceNodeId INT UNSIGNED NOT NULL,
	section VARCHAR(64) NOT NULL,
	name VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (serviceNodeId, section, name)
);
CREATE TABLE ServiceNodeEnvironment (
	serviceNodeId INT UNSIGNED NOT NULL,
	section VARCHAR(64) NOT NULL,
	name VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (serviceNodeId, section, name)
);
CREATE TABLE IisAppPoolsPolicy (
	serviceNodeId INT UNSIGNED NOT NULL PRIMARY KEY,
	mode VARCHAR(16) NOT NULL
);
CREATE TABLE cp_access (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(8) NOT NULL,
	netaddr VARCHAR(39) NOT NULL,
	netmask VARCHAR(39) NOT NULL
);
CREATE TABLE RestrictedDomains (
	name VARCHAR(255) NOT NULL PRIMARY KEY
);
CREATE TABLE Notifications (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	code VARCHAR(64) NOT NULL,
	send2admin TINYINT NOT NULL DEFAULT 0,
	send2reseller TINYINT NOT NULL DEFAULT 0,
	send2client TINYINT NOT NULL DEFAULT 0,
	send2email TINYINT NOT NULL DEFAULT 0,
	email VARCHAR(255),
	subj VARCHAR(255),
	note_id INT UNSIGNED
);
CREATE TABLE skins (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	place VARCHAR(255) NOT NULL
);
CREATE TABLE custom_buttons (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	level INT NOT NULL,
	level_id INT UNSIGNED NOT NULL,
	place VARCHAR(32) NOT NULL,
	sort_key INT NOT NULL DEFAULT 100,
	text VARCHAR(255),
	url VARCHAR(255),
	conhelp TEXT,
	options INT NOT NULL DEFAULT 0,
	file VARCHAR(255),
	plan_item_name VARCHAR(255)
);
CREATE TABLE sys_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	login VARCHAR(32) NOT NULL,
	account_id INT UNSIGNED,
	home TEXT,
	shell VARCHAR(255),
	quota BIGINT
);
CREATE TABLE web_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	sys_user_id INT UNSIGNED NOT NULL,
	php VARCHAR(5) NOT NULL DEFAULT 'false',
	ssi VARCHAR(5) NOT NULL DEFAULT 'false',
	cgi VARCHAR(5) NOT NULL DEFAULT 'false',
	perl VARCHAR(5) NOT NULL DEFAULT 'false',
	python VARCHAR(5) NOT NULL DEFAULT 'false',
	asp VARCHAR(5) NOT NULL DEFAULT 'false',
	asp_dot_net VARCHAR(5) NOT NULL DEFAULT 'false',
	write_modify VARCHAR(5)
);
CREATE TABLE ftp_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	sys_user_id INT UNSIGNED NOT NULL,
	permission INT NOT NULL DEFAULT 3,
	external_id VARCHAR(255)
);
CREATE TABLE anon_ftp (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	status VARCHAR(5) NOT NULL DEFAULT 'false',
	incoming VARCHAR(5) NOT NULL DEFAULT 'false',
	incoming_readable VARCHAR(5) NOT NULL DEFAULT 'false',
	incoming_subdirs VARCHAR(5) NOT NULL DEFAULT 'false',
	display_login VARCHAR(5) NOT NULL DEFAULT 'true',
	login_text TEXT,
	quota BIGINT NOT NULL DEFAULT 0,
	max_conn INT NOT NULL DEFAULT 0,
	bandwidth BIGINT NOT NULL DEFAULT 0
);
CREATE TABLE protected_dirs (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	dom_type VARCHAR(16) NOT NULL DEFAULT 'domain',
	path VARCHAR(255) NOT NULL DEFAULT '',
	realm VARCHAR(255)
);
CREATE TABLE pd_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	pd_id INT UNSIGNED NOT NULL,
	login VARCHAR(255) NOT NULL,
	account_id INT UNSIGNED
);
CREATE TABLE hotlink_prot (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	enabled VARCHAR(5) NOT NULL DEFAULT 'false',
	extensions TEXT
);
CREATE TABLE hotlink_friends (
	dom_id INT UNSIGNED NOT NULL,
	friend_dom VARCHAR(255) NOT NULL,
	PRIMARY KEY (dom_id, friend_dom)
);
CREATE TABLE DynamicIpSecurity (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	isDenyByConcurrentRequests TINYINT NOT NULL DEFAULT 0,
	maxConcurrentRequests INT NOT NULL DEFAULT 0,
	isDenyByRequestRate TINYINT NOT NULL DEFAULT 0,
	maxRequests INT NOT NULL DEFAULT 0,
	requestInterval INT NOT NULL DEFAULT 0
);
CREATE TABLE log_rotation (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	period_type VARCHAR(16) NOT NULL DEFAULT 'by_time',
	period VARCHAR(16) NOT NULL DEFAULT 'daily',
	max_number_of_logfiles INT NOT NULL DEFAULT 3,
	compress_enable VARCHAR(5) NOT NULL DEFAULT 'true',
	email VARCHAR(255),
	turned_on VARCHAR(5) NOT NULL DEFAULT 'true'
);
CREATE TABLE PhpSettingsCustom (
	id INT UNSIGNED NOT NULL PRIMARY KEY,
	value TEXT
);
CREATE TABLE PhpSettingsParameters (
	id INT UNSIGNED NOT NULL,
	name VARCHAR(245) NOT NULL,
	value TEXT,
	PRIMARY KEY (id, name)
);
CREATE TABLE dom_level_usrs (
	dom_id INT UNSIGNED NOT NULL PRIMARY KEY,
	state VARCHAR(5) NOT NULL DEFAULT 'true',
	passwd VARCHAR(255),
	card_id INT UNSIGNED
);
CREATE TABLE apsResources (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	zalnotorId INT UNSIGNED NOT NULL,
	zalnotorType VARCHAR(16) NOT NULL
);
CREATE TABLE smb_apsPackages (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	version VARCHAR(32) NOT NULL,
	`release` VARCHAR(32) NOT NULL,
	registryUid VARCHAR(255),
	isUploaded TINYINT NOT NULL DEFAULT 0,
	isVisible TINYINT NOT NULL DEFAULT 1
);
CREATE TABLE smb_apsBundleFilters (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(16) NOT NULL
);
CREATE TABLE smb_apsBundleFilterItems (
	filterId INT UNSIGNED NOT NULL,
	propertyName VARCHAR(245) NOT NULL,
	propertyValue VARCHAR(255) NOT NULL
);
CREATE TABLE mail (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	mail_name VARCHAR(245) NOT NULL,
	account_id INT UNSIGNED,
	userId INT UNSIGNED,
	postbox VARCHAR(5) NOT NULL DEFAULT 'true',
	mail_group VARCHAR(5) NOT NULL DEFAULT 'false',
	mbox_quota BIGINT,
	description TEXT
);
CREATE TABLE mn_param (
	mn_id INT UNSIGNED NOT NULL,
	param VARCHAR(245) NOT NULL,
	val TEXT,
	PRIMARY KEY (mn_id, param)
);
CREATE TABLE mail_aliases (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	mn_id INT UNSIGNED NOT NULL,
	alias VARCHAR(245) NOT NULL
);
CREATE TABLE mail_redir (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	mn_id INT UNSIGNED NOT NULL,
	address VARCHAR(255) NOT NULL
);
CREATE TABLE mail_resp (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	mn_id INT UNSIGNED NOT NULL,
	resp_on VARCHAR(5) NOT NULL DEFAULT 'false',
	ishtml VARCHAR(5) NOT NULL DEFAULT 'false',
	subject VARCHAR(255),
	text TEXT,
	ans_freq INT NOT NULL DEFAULT 10
);
CREATE TABLE resp_forward (
	rn_id INT UNSIGNED NOT NULL,
	address VARCHAR(255) NOT NULL
);
CREATE TABLE resp_attach (
	rn_id INT UNSIGNED NOT NULL,
	filename VARCHAR(255) NOT NULL
);
CREATE TABLE MailLists (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	name VARCHAR(255) NOT NULL,
	status INT NOT NULL DEFAULT 0,
	admin_email VARCHAR(255)
);
CREATE TABLE badmailfrom (
	domain VARCHAR(255) NOT NULL PRIMARY KEY
);
CREATE TABLE smtp_poplocks (
	ip_address VARCHAR(39) NOT NULL,
	ip_mask VARCHAR(39) NOT NULL
);
CREATE TABLE externalWebmails (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	url VARCHAR(255) NOT NULL,
	enabled TINYINT NOT NULL DEFAULT 1
);
CREATE TABLE dns_zone (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(8) NOT NULL DEFAULT 'master',
	status INT NOT NULL DEFAULT 0,
	email VARCHAR(255),
	serial_format VARCHAR(16),
	rnameType VARCHAR(16),
	ttl INT, ttl_unit INT,
	refresh INT, refresh_unit INT,
	retry INT, retry_unit INT,
	expire INT, expire_unit INT,
	minimum INT, minimum_unit INT,
	external_id VARCHAR(255)
);
CREATE TABLE dns_recs_t (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(8) NOT NULL,
	host VARCHAR(255) NOT NULL,
	displayHost VARCHAR(255),
	val VARCHAR(255) NOT NULL,
	displayVal VARCHAR(255),
	opt VARCHAR(255)
);
CREATE TABLE data_bases (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	name VARCHAR(255) NOT NULL,
	type VARCHAR(16) NOT NULL DEFAULT 'mysql',
	db_server_id INT UNSIGNED NOT NULL,
	default_user_id INT UNSIGNED,
	external_id VARCHAR(255)
);
CREATE TABLE db_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	login VARCHAR(255) NOT NULL,
	account_id INT UNSIGNED,
	db_id INT UNSIGNED NOT NULL DEFAULT 0,
	db_server_id INT UNSIGNED,
	dom_id INT UNSIGNED,
	role VARCHAR(16),
	external_id VARCHAR(255)
);
CREATE TABLE DatabaseServers (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	type VARCHAR(16) NOT NULL,
	host VARCHAR(255) NOT NULL,
	port INT UNSIGNED NOT NULL,
	admin_login VARCHAR(255),
	admin_password TEXT,
	parameters_id INT UNSIGNED
);
CREATE TABLE DatabaseCustomHosts (
	id INT UNSIGNED NOT NULL PRIMARY KEY,
	host VARCHAR(255) NOT NULL
);
CREATE TABLE DatabaseUserRemoteAccessRules (
	databaseUserId INT UNSIGNED NOT NULL,
	type VARCHAR(8) NOT NULL,
	ipAddress VARCHAR(39) NOT NULL,
	mask VARCHAR(39) NOT NULL
);
CREATE TABLE dsn (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	dom_id INT UNSIGNED NOT NULL,
	name VARCHAR(255) NOT NULL,
	description VARCHAR(255),
	driver VARCHAR(255),
	cstring TEXT
);
CREATE TABLE smb_users (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	login VARCHAR(255) NOT NULL,
	ownerId INT UNSIGNED NOT NULL,
	roleId INT UNSIGNED,
	password VARCHAR(255),
	contactName VARCHAR(255),
	email VARCHAR(255),
	creationDate DATETIME,
	uuid VARCHAR(36),
	isLocked TINYINT NOT NULL DEFAULT 0,
	isBuiltIn TINYINT NOT NULL DEFAULT 0,
	isDomainAdmin TINYINT NOT NULL DEFAULT 0,
	companyName VARCHAR(255),
	phone VARCHAR(255),
	fax VARCHAR(255),
	address VARCHAR(255),
	city VARCHAR(255),
	state VARCHAR(255),
	zip VARCHAR(255),
	country VARCHAR(2),
	externalId VARCHAR(255),
	subscriptionDomainId INT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE smb_roles (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	ownerId INT UNSIGNED NOT NULL,
	isBuiltIn TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE smb_generalpermissions (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	code VARCHAR(64) NOT NULL
);
CREATE TABLE smb_rolegeneralpermissions (
	roleId INT UNSIGNED NOT NULL,
	generalPermissionId INT UNSIGNED NOT NULL,
	isAllowed TINYINT NOT NULL DEFAULT 0,
	PRIMARY KEY (roleId, generalPermissionId)
);
CREATE TABLE smb_serviceProviders (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	classname VARCHAR(255) NOT NULL
);
CREATE TABLE smb_serviceInstances (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	serviceProviderId INT UNSIGNED NOT NULL,
	description VARCHAR(255),
	externalId VARCHAR(255)
);
CREATE TABLE smb_servicePermissions (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	serviceInstanceId INT UNSIGNED NOT NULL,
	serviceProviderId INT UNSIGNED NOT NULL,
	permissionCode VARCHAR(64) NOT NULL,
	class VARCHAR(255)
);
CREATE TABLE smb_roleServicePermissions (
	roleId INT UNSIGNED NOT NULL,
	servicePermissionId INT UNSIGNED NOT NULL,
	PRIMARY KEY (roleId, servicePermissionId)
);
CREATE TABLE smb_servicePermissionAccounts (
	servicePermissionId INT UNSIGNED NOT NULL,
	userId INT UNSIGNED NOT NULL,
	externalId VARCHAR(255)
);
CREATE TABLE smb_userServicePermissions (
	userId INT UNSIGNED NOT NULL,
	servicePermissionId INT UNSIGNED NOT NULL,
	PRIMARY KEY (userId, servicePermissionId)
);
CREATE TABLE smb_settings (
	name VARCHAR(245) NOT NULL PRIMARY KEY,
	value TEXT
);
CREATE TABLE smb_fileSharingUnlistedFiles (
	id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(255) NOT NULL,
	path VARCHAR(255) NOT NULL,
	salt VARCHAR(255),
	creationDate VARCHAR(32),
	expiration INT NOT NULL DEFAULT 0
);

-- 008 reconfigurator, the IP change: reads and changes ip_addresses (its serviceNodeId above), ip_pool,
-- clients, ServiceNodes, dns_recs, domains, domainservices, IpCollections, IpAddressesCollections,
-- forwarding and hosting, all made above.
