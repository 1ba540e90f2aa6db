/*
 * Declares internal enumerations. Those marked Flags use single-bit values that combine with
 * bitwise OR, and the rest list one-of-many choices.
 */
using System;

/// <summary>
/// Each member is one bit, so Date|Time|ClientIP is 7. Bits 0x200 and 0x10000 through 0x80000 have
/// no name, so a value containing them will not print as named members.
/// </summary>
[Flags]
internal enum LogExtFileFlagsType
{
	Date = 1,
	Time = 2,
	ClientIP = 4,
	UserName = 8,
	SiteName = 0x10,
	ComputerName = 0x20,
	ServerIP = 0x40,
	Method = 0x80,
	UriStem = 0x100,
	FtpStatus = 0x400,
	Win32Status = 0x800,
	BytesSent = 0x1000,
	BytesRecv = 0x2000,
	TimeTaken = 0x4000,
	ServerPort = 0x8000,
	Host = 0x100000,
	FtpSubStatus = 0x200000,
	Session = 0x400000,
	FullPath = 0x800000,
	Info = 0x1000000,
	ClientPort = 0x2000000,
	PhysicalPath = 0x4000000
}
/// <summary>
/// Numbering starts at 1, so Deny is 2 and default(PermissionAccessType), which is 0, matches no
/// member.
/// </summary>
internal enum PermissionAccessType
{
	Allow = 1,
	Deny
}
internal enum RewriteOutboundRuleActionType
{
	None,
	Rewrite
}
internal enum RewriteOutboundRuleConditionMatchType
{
	Pattern
}
[Flags]
internal enum RewriteOutboundRuleFilterByTagsMatchType
{
	None = 0,
	A = 1,
	Area = 2,
	Base = 4,
	Form = 8,
	Frame = 0x10,
	Head = 0x20,
	IFrame = 0x40,
	Img = 0x80,
	Input = 0x100,
	Link = 0x200,
	Script = 0x400,
	/// <summary>
	/// CustomTags sits apart from the tag bits, so it can be tested on its own.
	/// </summary>
	CustomTags = 0x8000
}
internal enum RewriteRuleActionRedirectType
{
	/// <summary>
	/// The values are the HTTP redirect status codes 301, 302, 303 and 307, so casting to int gives
	/// the status number.
	/// </summary>
	Permanent = 0x12D,
	Found = 0x12E,
	SeeOther = 0x12F,
	Temporary = 0x133
}
internal enum RewriteRuleActionType
{
	None,
	Rewrite,
	Redirect,
	CustomResponse,
	AbortRequest
}
internal enum RewriteRuleConditionMatchType
{
	Pattern,
	IsFile,
	IsDirectory
}
internal enum RewriteRuleConditionsLogicalGrouping
{
	MatchAll,
	MatchAny
}
internal enum RewriteRulePatternSyntax
{
	ECMAScript,
	Wildcard,
	ExactMatch
}
[Flags]
internal enum SslFlagsAttribute
{
	None = 0,
	Ssl = 8,
	SslNegotiateCert = 0x20,
	SslRequireCert = 0x40,
	Ssl128 = 0x100
}
internal enum TraceAreaVerbosityType
{
	General,
	CriticalError,
	Error,
	Warning,
	Information,
	Verbose
}
internal enum UrlAuthorizationRuleAccessType
{
	Allow,
	Deny
}
internal enum UserIsolationMode
{
	StartInUsersDirectory,
	IsolateRootDirectoryOnly,
	ActiveDirectoryIsolation,
	IsolateAllDirectories,
	IsolateNone,
	CustomIsolation
}
[Flags]
internal enum WebDavAccessAttribute
{
	None = 0,
	Read = 1,
	Write = 2,
	Source = 0x10
}
