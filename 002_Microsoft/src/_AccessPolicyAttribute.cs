using System;

// The enums that sort before LogExtFileFlagsType (_RewriteOutboundRules_Filter.cs holds the rest);
// names and values are those of IIS's configuration schema for the attributes they type.
[Flags]
internal enum AccessPolicyAttribute
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	Source = 0x10,
	Script = 0x200,
	NoRemoteWrite = 0x400,
	NoRemoteRead = 0x1000,
	NoRemoteExecute = 0x2000,
	NoRemoteScript = 0x4000
}
internal enum CacheControlMode
{
	NoControl,
	DisableCache,
	UseMaxAge,
	UseExpires
}
internal enum CachePolicyType
{
	DontCache,
	CacheUntilChange,
	CacheForTimePeriod,
	DisableCache
}
internal enum ControlChannelPolicyType
{
	SslAllow,
	SslRequire,
	SslRequireCredentialsOnly
}
internal enum DataChannelPolicyType
{
	SslAllow,
	SslRequire,
	SslDeny
}
internal enum DelegationRulePathType
{
	Prefix,
	Exact
}
internal enum FtpAccessType
{
	Allow,
	Deny
}
[Flags]
internal enum FtpPermissions
{
	None = 0,
	Read = 1,
	Write = 2
}
internal enum HandlerRequireAccess
{
	None,
	Read,
	Write,
	Script,
	Execute
}
internal enum HandlerResourceType
{
	File,
	Directory,
	Either,
	Unspecified
}
internal enum HttpErrorResponseMode
{
	File,
	ExecuteURL,
	Redirect
}
internal enum HttpRedirectResponseStatusAttribute
{
	Permanent = 0x12D,
	Found = 0x12E,
	Temporary = 0x133,
	PermRedirect = 0x134
}
