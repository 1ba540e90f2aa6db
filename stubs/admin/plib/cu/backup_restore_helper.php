#!/usr/bin/perl
# Stands in for the panel's backup_restore_helper (admin\plib\cu\backup_restore_helper.php, run by
# engine\php.exe), the dump agent's source of what the panel keeps outside its database:
#   --backup-server            the administrator's scheduled tasks (crontabmng's list "root")
#   --backup-reseller ID, --backup-customer ID, --backup-subscription ID
#                              the account's or subscription's embedded info (no IIS pools here)
#   --backup-site NAME         the scheduled tasks of the site's system user
#   --get-extensions-hooks     the installed extensions' hooks (none are installed)
#   --report-backup-info XML   takes a finished dump's statistics
# The scheduled tasks come from the lists in CRON_DIRECTORY (<user>.xml, psa.scheduler.device's
# format); the site's system user from the panel's database (settings in Mono's file registry).
use strict;
use warnings;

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
	s/'/''/g for @values;
	$sql =~ s/\?/"'" . shift(@values) . "'"/ge;
	open(my $q, '-|', 'mysql', '-N', '-B', '-h', $c->{MySQL_DB_HOST}, '-u', $c->{MySQL_DB_LOGIN}, "-p$c->{MySQL_DB_PASSWORD}", $c->{MySQL_DB_NAME}, '-e', $sql)
		or die "Cannot query the panel's database\n";
	my @rows = map { chomp; [split /\t/] } <$q>;
	close($q) or die "Cannot query the panel's database\n";
	return @rows;
}

if ($command eq '--backup-server') {
	print '<server>', scheduled_tasks('root'), "</server>\n";
} elsif ($command =~ /^--backup-(reseller|customer|subscription)$/ && defined $arg) {
	print "<$1 id=\"$arg\"/>\n";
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
