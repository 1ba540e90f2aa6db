#!/usr/bin/perl
# Stands in for the panel's backup_restore_helper (admin\plib\cu\backup_restore_helper.php, run by
# engine\php.exe), the dump agent's source of what the panel keeps outside its database:
#   --backup-server            the administrator's scheduled tasks (crontabmng's list "root")
#   --backup-customer ID       a reseller's or customer's embedded info: the IIS application pools
#                              that its own sites run in (applicationHost.config of the IIS stand-in)
#   --backup-site NAME         the scheduled tasks of the site's system user
#   --get-extensions-hooks     the installed extensions' hooks: none, as no part of this project
#                              installs an extension or keeps a list of them
#   --report-backup-info XML   takes a finished dump's statistics
# The scheduled tasks come from the lists in CRON_DIRECTORY (<user>.xml, psa.scheduler.device's
# format); the site's system user from the panel's database (settings in Mono's file registry).
use strict;
use warnings;
use DBI;

my ($command, $arg) = @ARGV;
$command //= '';

sub config {
	my $file = ($ENV{MONO_REGISTRY_PATH} // '') . '/LocalMachine/software/zalnotor/psa config/config/values.xml';
	open(my $f, '<', $file) or die "Cannot read the panel's settings: $file\n";
	local $/;
	my $xml = <$f>;
	my %values = $xml =~ /<value\s+name="([^"]*)"\s+type="[^"]*">([^<]*)</g;
	return \%values;
}

sub attr { my ($xml, $name) = @_; return $xml =~ /\s$name="([^"]*)"/ ? $1 : ''; }

# The tasks of a user's list as the dump's scheduled-task elements: one a time stamp.
sub scheduled_tasks {
	my ($user) = @_;
	my $file = config()->{CRON_DIRECTORY} . "/$user.xml";
	return '<scheduled-tasks/>' unless -f $file;
	open(my $f, '<', $file) or die "Cannot read $file\n";
	local $/;
	my $list = <$f>;
	my $out = '';
	while ($list =~ m{<task\b([^>]*?)(?:/>|>(.*?)</task>)}gs) {
		my ($task, $body) = ($1, $2 // '');
		my ($item) = $body =~ /<item\b([^>]*)>/ ? ($1) : ('');
		while ($body =~ /<timestamp\b([^>]*)>/g) {
			my $stamp = $1;
			my $kind = attr($stamp, 'kind');
			my ($hour, $dom, $dow) = ('*', '*', '*');
			$hour = attr($stamp, 'hours') if $kind ne 'Hourly';
			$dom = attr($stamp, 'days') if $kind eq 'Monthly';
			$dow = attr($stamp, 'days') if $kind eq 'Weekly' || $kind eq 'MonthlyByWeek';
			$out .= sprintf('<scheduled-task sys-user-login="%s" is-active="%s" type="exec" command="%s" arguments="%s" description="%s" notify="%s" email-type="owner" email="%s" minute="%s" hour="%s" day-of-month="%s" month="*" day-of-week="%s" period="0"/>',
				$user, attr($task, 'enabled') eq 'false' ? 'false' : 'true', attr($item, 'file'), attr($item, 'arguments'),
				attr($task, 'description'), attr($task, 'email') eq '' ? 'ignore' : 'every_time', attr($task, 'email'),
				attr($stamp, 'minutes'), $hour, $dom, $dow);
		}
	}
	return "<scheduled-tasks>$out</scheduled-tasks>";
}

sub query {
	my ($sql, @values) = @_;
	my $c = config();
	my $db = DBI->connect("DBI:MariaDB:database=$c->{MySQL_DB_NAME};host=$c->{MySQL_DB_HOST}", $c->{MySQL_DB_LOGIN}, $c->{MySQL_DB_PASSWORD},
		{ RaiseError => 1, PrintError => 0 });
	return @{$db->selectall_arrayref($sql, undef, @values)};
}

# The application pools (their elements in applicationHost.config) of the given sites' root applications.
sub iis_pools {
	my $registry = ($ENV{MONO_REGISTRY_PATH} // '') . '/LocalMachine/software/microsoft/windows nt/currentversion/values.xml';
	open(my $r, '<', $registry) or die "Cannot read $registry\n";
	my ($systemRoot) = do { local $/; <$r> } =~ /<value\s+name="SystemRoot"\s+type="[^"]*">([^<]*)</;
	open(my $f, '<', "$systemRoot/System32/inetsrv/config/applicationHost.config") or die "Cannot read IIS's configuration\n";
	my $config = do { local $/; <$f> };
	my ($section) = $config =~ m{<applicationPools>(.*?)</applicationPools>}s;
	my %pools;
	for my $name (@_) {
		my ($site) = $config =~ m{(<site\s[^>]*name="\Q$name\E".*?</site>)}s or next;
		$pools{attr($_, 'applicationPool')} = 1 for grep { attr($_, 'path') eq '/' } $site =~ /<application\b([^>]*)>/g;
	}
	my $out = join('', map { ($section // '') =~ m{(<add\s[^>]*name="\Q$_\E"[^>]*?(?:/>|>.*?</add>))}s ? $1 : () } sort keys %pools);
	return $out eq '' ? '' : "<iis-application-pool>$out</iis-application-pool>";
}

if ($command eq '--backup-server') {
	print '<server>', scheduled_tasks('root'), "</server>\n";
} elsif ($command eq '--backup-customer' && defined $arg) {
	print "<customer id=\"$arg\">", iis_pools(map { $_->[0] } query('SELECT name FROM domains WHERE cl_id = ?', $arg)), "</customer>\n";
} elsif ($command eq '--backup-site' && defined $arg) {
	my @users = query('SELECT s.login FROM domains d JOIN hosting h ON h.dom_id = d.id JOIN sys_users s ON s.id = h.sys_user_id WHERE d.name = ?', $arg);
	print "<site name=\"$arg\">", (map { "<sysuser name=\"$_->[0]\">" . scheduled_tasks($_->[0]) . '</sysuser>' } @users), "</site>\n";
} elsif ($command eq '--get-extensions-hooks') {
	print "<extensions/>\n";
} elsif ($command eq '--report-backup-info' && defined $arg) {
	exit 0;
} else {
	print "Unknown command: @ARGV\n";
	exit 1;
}
