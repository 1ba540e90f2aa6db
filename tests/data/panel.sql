-- Test rows of a panel (ids 9000-9999): the administrator, reseller res1 with its client cl1, the
-- administrator's client cl2; alpha.test (cl1: hosting, mail, DNS, a database), beta.test (cl2:
-- hosting), gamma.test (res1: forwarding); IPs, templates, server settings. Loaded with @vhosts set
-- to HTTPD_VHOSTS_D; the statements up to "-- rows" remove them again (and make a load repeatable).
DELETE FROM accounts WHERE id BETWEEN 9000 AND 9999;
DELETE FROM clients WHERE id BETWEEN 9000 AND 9999;
DELETE FROM cl_param WHERE cl_id BETWEEN 9000 AND 9999;
DELETE FROM Cards WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Limits WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Permissions WHERE id BETWEEN 9000 AND 9999;
DELETE FROM ip_addresses WHERE id BETWEEN 9000 AND 9999;
DELETE FROM ip_pool WHERE id BETWEEN 9000 AND 9999;
DELETE FROM IpCollections WHERE id BETWEEN 9000 AND 9999;
DELETE FROM IpAddressesCollections WHERE ipCollectionId BETWEEN 9000 AND 9999;
DELETE FROM domains WHERE id BETWEEN 9000 AND 9999;
DELETE FROM dom_param WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM domain_aliases WHERE id BETWEEN 9000 AND 9999;
DELETE FROM domainservices WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Parameters WHERE id BETWEEN 9000 AND 9999;
DELETE FROM hosting WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM forwarding WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM sys_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM ftp_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM dns_zone WHERE id BETWEEN 9000 AND 9999;
DELETE FROM dns_recs WHERE id BETWEEN 9000 AND 9999;
DELETE FROM mail WHERE id BETWEEN 9000 AND 9999;
DELETE FROM mn_param WHERE mn_id BETWEEN 9000 AND 9999;
DELETE FROM mail_aliases WHERE id BETWEEN 9000 AND 9999;
DELETE FROM mail_redir WHERE id BETWEEN 9000 AND 9999;
DELETE FROM MailLists WHERE id BETWEEN 9000 AND 9999;
DELETE FROM data_bases WHERE id BETWEEN 9000 AND 9999;
DELETE FROM db_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM DatabaseServers WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Subscriptions WHERE id BETWEEN 9000 AND 9999;
DELETE FROM SubscriptionProperties WHERE subscription_id BETWEEN 9000 AND 9999;
DELETE FROM Templates WHERE id BETWEEN 9000 AND 9999;
DELETE FROM TmplData WHERE tmpl_id BETWEEN 9000 AND 9999;
DELETE FROM subdomains WHERE id BETWEEN 9000 AND 9999;
DELETE FROM DynamicIpSecurity WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM certificates WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Repository WHERE rep_id BETWEEN 9000 AND 9999;
DELETE FROM smb_roles WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_generalpermissions WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_rolegeneralpermissions WHERE roleId BETWEEN 9000 AND 9999;
DELETE FROM custom_buttons WHERE id BETWEEN 9000 AND 9999;
DELETE FROM protected_dirs WHERE id BETWEEN 9000 AND 9999;
DELETE FROM pd_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM log_rotation WHERE id BETWEEN 9000 AND 9999;
DELETE FROM hotlink_prot WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM hotlink_friends WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM dom_level_usrs WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM mail_resp WHERE id BETWEEN 9000 AND 9999;
DELETE FROM resp_forward WHERE rn_id BETWEEN 9000 AND 9999;
DELETE FROM Notifications WHERE id BETWEEN 9000 AND 9999;
DELETE FROM Notes WHERE id BETWEEN 9000 AND 9999;
DELETE FROM PlanItems WHERE id BETWEEN 9000 AND 9999;
DELETE FROM PlanItemProperties WHERE plan_item_id BETWEEN 9000 AND 9999;
DELETE FROM PhpSettingsParameters WHERE id BETWEEN 9000 AND 9999;
DELETE FROM DomainsTraffic WHERE dom_id BETWEEN 9000 AND 9999;
DELETE FROM cp_access WHERE id BETWEEN 9000 AND 9999;
DELETE FROM ServiceNodes WHERE id BETWEEN 9000 AND 9999;
DELETE FROM ServiceNodeEnvironment WHERE serviceNodeId BETWEEN 9000 AND 9999;
DELETE FROM web_users WHERE id BETWEEN 9000 AND 9999;
DELETE FROM dsn WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_fileSharingUnlistedFiles WHERE id BETWEEN 9000 AND 9999;
DELETE FROM externalWebmails WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_apsBundleFilters WHERE id BETWEEN 9000 AND 9999;
DELETE FROM smb_apsBundleFilterItems WHERE filterId BETWEEN 9000 AND 9999;
DELETE FROM misc WHERE param IN ('FullHostName', 'default_server_mysql', 'relay', 'dns_recursion', 'soa_serial_format', 'buisiness_model_upgraded');
-- rows
INSERT INTO misc (param, val) VALUES ('FullHostName', 'panel.example.test'), ('default_server_mysql', '9951'),
	('relay', 'auth'), ('dns_recursion', 'on'), ('soa_serial_format', 'UNIXTIMESTAMP'), ('buisiness_model_upgraded', 'true');
INSERT INTO accounts (id, type, password) VALUES (9001, 'plain', 'admin-pw'), (9002, 'plain', 'res1-pw'),
	(9003, 'plain', 'cl1-pw'), (9004, 'plain', 'cl2-pw'), (9011, 'plain', 'alpha-ftp-pw'), (9012, 'plain', 'Mail-Pass1'),
	(9013, 'plain', 'db-pw'), (9014, 'plain', 'beta-ftp-pw'), (9015, 'plain', 'dev-pw');
INSERT INTO clients (id, login, type, parent_id, vendor_id, pool_id, guid, account_id, limits_id, perm_id, cr_date, pname, cname, email, phone, city, country, status, description) VALUES
	(9001, 'admin', 'admin', 0, 9001, 9301, 'a0000000-0000-4000-8000-000000009001', 9001, NULL, NULL, '2020-01-01', 'Ada Admin', 'Panel Ltd', 'admin@example.test', NULL, NULL, 'GB', 0, NULL),
	(9002, 'res1', 'reseller', 9001, 9001, 9302, 'a0000000-0000-4000-8000-000000009002', 9002, 9021, 9031, '2021-02-03', 'Rita Reseller', 'Resell Inc', 'rita@example.test', '+44 1', 'Leeds', 'UK', 0, 'our reseller'),
	(9003, 'cl1', 'client', 9002, 9002, 9303, 'a0000000-0000-4000-8000-000000009003', 9003, 9022, NULL, '2022-03-04', 'Carl Client', NULL, 'carl@example.test', NULL, 'York', 'GB', 0, 'first client'),
	(9004, 'cl2', 'client', 9001, 9001, 9304, 'a0000000-0000-4000-8000-000000009004', 9004, NULL, NULL, '2022-05-06 07:08:09', 'Cleo Client', NULL, 'cleo@example.test', NULL, NULL, NULL, 16, NULL);
INSERT INTO cl_param (cl_id, param, val) VALUES (9002, 'max_button_length', '20'), (9003, 'locale', 'en-GB');
INSERT INTO Limits (id, limit_name, value) VALUES (9021, 'max_dom', '10'), (9021, 'disk_space', '1073741824'),
	(9022, 'max_dom', '2'), (9022, 'expiration', '1893456000'), (9121, 'max_box', '5'), (9121, 'max_db', '1');
INSERT INTO Permissions (id, permission, value) VALUES (9031, 'create_domains', 'true'), (9131, 'manage_dns', 'true');
INSERT INTO ip_addresses (id, ip_address, mask, iface, default_domain_id) VALUES
	(9201, '192.0.2.10', '255.255.255.0', 'eth0', 9101), (9202, '192.0.2.11', '255.255.255.0', 'eth0', 0);
INSERT INTO ip_pool (id, ip_address_id, type) VALUES (9301, 9201, 'shared'), (9301, 9202, 'exclusive'),
	(9302, 9201, 'shared'), (9303, 9201, 'shared'), (9303, 9202, 'exclusive'), (9304, 9201, 'shared');
INSERT INTO IpCollections (id) VALUES (9601), (9602), (9603), (9604);
INSERT INTO IpAddressesCollections (ipCollectionId, ipAddressId) VALUES (9601, 9202), (9602, 9201), (9603, 9201), (9604, 9201);
INSERT INTO domains (id, name, displayName, cl_id, vendor_id, guid, htype, dns_zone_id, cr_date, status, cert_rep_id, description) VALUES
	(9101, 'alpha.test', 'alpha.test', 9003, 9002, 'd0000000-0000-4000-8000-000000009101', 'vrt_hst', 9401, '2022-03-05', 0, NULL, 'the first site'),
	(9102, 'beta.test', 'beta.test', 9004, 9001, 'd0000000-0000-4000-8000-000000009102', 'vrt_hst', NULL, '2022-05-07', 0, NULL, NULL),
	(9103, 'gamma.test', 'gamma.test', 9002, 9001, 'd0000000-0000-4000-8000-000000009103', 'std_fwd', NULL, '2021-02-04', 2, NULL, NULL);
INSERT INTO dom_param (dom_id, param, val) VALUES (9101, 'stat_ttl', '3'), (9101, 'apacheErrorDocs', 'true');
INSERT INTO domain_aliases (id, name, displayName, dom_id, status, mail, dns, web) VALUES (9151, 'alpha-alias.test', 'alpha-alias.test', 9101, 0, 'true', 'false', 'true');
INSERT INTO Parameters (id, parameter, value) VALUES (9701, 'nonexist_mail', 'bounce'), (9701, 'bounce_mess', 'No such user'),
	(9701, 'webmail_type', 'roundcube'), (9701, 'outgoing_messages_mbox_limit', 'default');
INSERT INTO domainservices (id, dom_id, type, status, ipCollectionId, parameters_id) VALUES
	(9611, 9101, 'web', 0, 9601, NULL), (9612, 9101, 'mail', 0, 9602, 9701), (9613, 9101, 'maillists', 0, 9602, NULL),
	(9614, 9102, 'web', 0, 9603, NULL), (9615, 9103, 'web', 0, 9604, NULL);
INSERT INTO sys_users (id, login, account_id, home, shell, quota) VALUES (9501, 'alphauser', 9011, CONCAT(@vhosts, '/alpha.test'), NULL, 0),
	(9502, 'betauser', 9014, CONCAT(@vhosts, '/beta.test'), NULL, 104857600), (9503, 'webdev', 9015, CONCAT(@vhosts, '/alpha.test/web_users/webdev'), NULL, 0);
INSERT INTO hosting (dom_id, sys_user_id, www_root, `ssl`, webstat, php, php_handler_id, cgi, asp_dot_net, managed_runtime_version) VALUES
	(9101, 9501, CONCAT(@vhosts, '/alpha.test/httpdocs'), 'true', 'awstats', 'true', 'fastcgi', 'true', 'true', '4.0'),
	(9102, 9502, CONCAT(@vhosts, '/beta.test/httpdocs'), 'false', 'none', 'false', NULL, 'false', 'false', NULL);
INSERT INTO ftp_users (id, dom_id, sys_user_id, permission) VALUES (9521, 9101, 9501, 3);
INSERT INTO forwarding (dom_id, redirect, http_code) VALUES (9103, 'http://www.example.test/', 302);
INSERT INTO dns_zone (id, type, status, email, serial_format, ttl, ttl_unit, refresh, refresh_unit, retry, retry_unit, expire, expire_unit, minimum, minimum_unit) VALUES
	(9401, 'master', 0, 'admin@alpha.test', 'UNIXTIMESTAMP', 1, 86400, 3, 3600, 3600, 1, 1, 604800, 3, 3600);
INSERT INTO dns_recs (id, dns_zone_id, type, host, displayHost, val, displayVal, opt) VALUES
	(9411, 9401, 'A', 'alpha.test.', 'alpha.test.', '192.0.2.11', '192.0.2.11', ''),
	(9412, 9401, 'A', 'www.alpha.test.', 'www.alpha.test.', '192.0.2.11', '192.0.2.11', ''),
	(9413, 9401, 'MX', 'alpha.test.', 'alpha.test.', 'mail.alpha.test.', 'mail.alpha.test.', '10'),
	(9414, 9401, 'NS', 'alpha.test.', 'alpha.test.', 'ns.alpha.test.', 'ns.alpha.test.', '');
INSERT INTO mail (id, dom_id, mail_name, account_id, postbox, mail_group, mbox_quota) VALUES (9801, 9101, 'info', 9012, 'true', 'true', 52428800);
INSERT INTO mail_aliases (id, mn_id, alias) VALUES (9811, 9801, 'contact');
INSERT INTO mail_redir (id, mn_id, address) VALUES (9821, 9801, 'carl@example.test');
INSERT INTO MailLists (id, dom_id, name, status, admin_email) VALUES (9831, 9101, 'news', 0, 'carl@example.test');
INSERT INTO DatabaseServers (id, type, host, port, admin_login, admin_password) VALUES (9951, 'mysql', 'localhost', 3306, 'psa', 'psa');
INSERT INTO data_bases (id, dom_id, name, type, db_server_id, default_user_id) VALUES (9901, 9101, 'alpha_db', 'mysql', 9951, 9921);
INSERT INTO db_users (id, login, account_id, db_id, db_server_id, dom_id) VALUES (9921, 'alpha_dbuser', 9013, 9901, 9951, 9101);
INSERT INTO Subscriptions (id, object_id, object_type) VALUES (9111, 9101, 'domain'), (9112, 9003, 'client');
INSERT INTO SubscriptionProperties (subscription_id, name, value) VALUES (9111, 'limitsId', '9121'), (9111, 'permissionsId', '9131');
INSERT INTO Templates (id, owner_id, name, uuid, type) VALUES (9171, 9001, 'Default Domain', 't0000000-0000-4000-8000-000000009171', 'domain'),
	(9172, 9002, 'Reseller Plan', 't0000000-0000-4000-8000-000000009172', 'domain');
INSERT INTO TmplData (tmpl_id, element, value) VALUES (9171, 'max_box', '100'), (9171, 'quota', '1073741824'), (9172, 'max_box', '10');
INSERT INTO domains (id, name, displayName, cl_id, vendor_id, guid, htype, webspace_id, parentDomainId, cr_date) VALUES
	(9104, 'shop.test', 'shop.test', 9003, 9002, 'd0000000-0000-4000-8000-000000009104', 'vrt_hst', 9101, 0, '2023-01-02'),
	(9105, 'blog.alpha.test', 'blog.alpha.test', 9003, 9002, 'd0000000-0000-4000-8000-000000009105', 'vrt_hst', 9101, 9101, '2023-01-03');
INSERT INTO hosting (dom_id, www_root, php, php_handler_id) VALUES (9104, CONCAT(@vhosts, '/alpha.test/shop.test'), 'true', 'fastcgi'), (9105, CONCAT(@vhosts, '/alpha.test/blog'), 'false', NULL);
INSERT INTO DynamicIpSecurity (dom_id, isDenyByConcurrentRequests, maxConcurrentRequests) VALUES (9104, 1, 20);
INSERT INTO certificates (id, name, pvt_key, cert) VALUES (9181, 'alpha cert', '-----BEGIN+PRIVATE+KEY-----%0Aalpha%0A', '-----BEGIN+CERTIFICATE-----%0Aalpha%0A');
INSERT INTO Repository (rep_id, component_id) VALUES (9191, 9181);
UPDATE domains SET cert_rep_id = 9191 WHERE id = 9101;
UPDATE hosting SET certificate_id = 9181 WHERE dom_id = 9101;
UPDATE ip_addresses SET ssl_certificate_id = 9181 WHERE id = 9202;
INSERT INTO smb_roles (id, name, ownerId, isBuiltIn) VALUES (9851, 'Webmaster', 9003, 0);
INSERT INTO smb_generalpermissions (id, code) VALUES (9852, 'userManagement');
INSERT INTO smb_rolegeneralpermissions (roleId, generalPermissionId, isAllowed) VALUES (9851, 9852, 1);
INSERT INTO smb_users (id, login, ownerId, roleId, password, contactName, email, creationDate, uuid, phone) VALUES
	(9861, 'carl.web', 9003, 9851, 'd2ViLXB3', 'Carl Web', 'web@example.test', '2023-02-03 04:05:06', 'u0000000-0000-4000-8000-000000009861', '+44 2');
INSERT INTO custom_buttons (id, level, level_id, place, sort_key, text, url, options) VALUES (9871, 2, 9002, 'reseller', 10, 'Support', 'https://support.example.test/', 3);
INSERT INTO protected_dirs (id, dom_id, dom_type, path, realm) VALUES (9881, 9101, 'domain', 'private', 'Staff only');
INSERT INTO pd_users (id, pd_id, login, account_id) VALUES (9882, 9881, 'staff', 9013);
INSERT INTO log_rotation (id, period_type, period, max_number_of_logfiles, compress_enable, turned_on) VALUES (9891, 'by_time', 'weekly', 5, 'true', 'true');
INSERT INTO dom_param (dom_id, param, val) VALUES (9101, 'logrotation_id', '9891');
INSERT INTO hotlink_prot (dom_id, enabled, extensions) VALUES (9101, 'true', 'jpg png');
INSERT INTO hotlink_friends (dom_id, friend_dom) VALUES (9101, 'alpha-alias.test');
INSERT INTO Cards (id, personalName, companyName, email) VALUES (9141, 'Dora Domain', 'Alpha Ltd', 'dora@alpha.test');
INSERT INTO dom_level_usrs (dom_id, state, passwd, card_id) VALUES (9101, 'true', 'du-pw', 9141);
INSERT INTO mail_resp (id, mn_id, resp_on, ishtml, subject, text, ans_freq) VALUES (9841, 9801, 'true', 'false', 'Away', 'Back on Monday', 5);
INSERT INTO resp_forward (rn_id, address) VALUES (9841, 'carl@example.test');
INSERT INTO Notes (id, text) VALUES (9895, 'Your domain expires soon');
INSERT INTO Notifications (id, code, send2admin, send2client, email, subj, note_id) VALUES (9896, 'dom_expirat', 1, 1, 'admin@example.test', 'Expiry', 9895);
INSERT INTO PlanItems (id, name, uuid, classname, isVisible, applicableToSubscription) VALUES (9897, 'backup_plan', 'p0000000-0000-4000-8000-000000009897', 'CUSTOM', 1, 1);
INSERT INTO PlanItemProperties (plan_item_id, name, value) VALUES (9897, 'description', 'Daily backups');
INSERT INTO SubscriptionProperties (subscription_id, name, value) VALUES (9111, 'phpSettingsId', '9898'), (9111, 'backup_plan', 'true');
INSERT INTO PhpSettingsParameters (id, name, value) VALUES (9898, 'memory_limit', '256M');
INSERT INTO DomainsTraffic (dom_id, date, http_in, http_out) VALUES (9101, '2024-01-01', 100, 2000);
INSERT INTO cp_access (id, type, netaddr, netmask) VALUES (9899, 'deny', '198.51.100.0', '255.255.255.0');
INSERT INTO Templates (id, owner_id, name, uuid, type) VALUES (9173, 9001, 'Default Client', 't0000000-0000-4000-8000-000000009173', 'client');
INSERT INTO TmplData (tmpl_id, element, value) VALUES (9173, 'max_dom', '5');
INSERT INTO ServiceNodes (id, ipAddress) VALUES (9892, 'local');
INSERT INTO ServiceNodeEnvironment (serviceNodeId, section, name, value) VALUES
	(9892, 'phphandlers', 'fastcgi', '<handler><id>fastcgi</id><type>fastcgi</type><version>8.1</version></handler>');
INSERT INTO web_users (id, dom_id, sys_user_id, php, cgi) VALUES (9531, 9101, 9503, 'true', 'false');
INSERT INTO dsn (id, dom_id, name, description, driver, cstring) VALUES (9541, 9101, 'alphadsn', 'Orders', 'MySQL ODBC 8.0 Driver', 'Server=localhost;Database=alpha_db');
INSERT INTO smb_fileSharingUnlistedFiles (id, name, path, salt, creationDate, expiration) VALUES (9551, 'report.pdf', '/private/report.pdf', 'x1', '1700000000', 7);
INSERT INTO externalWebmails (id, name, url, enabled) VALUES (9561, 'Outside', 'https://mail.example.test/', 1);
INSERT INTO smb_apsBundleFilters (id, type) VALUES (9571, 'white');
INSERT INTO smb_apsBundleFilterItems (filterId, propertyName, propertyValue) VALUES (9571, 'name', 'wordpress');
INSERT INTO SubscriptionProperties (subscription_id, name, value) VALUES (9111, 'aps_bundle_filter_id', '9571');
