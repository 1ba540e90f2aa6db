// The namespaces that the files use without a using directive (the C++/CLI source had them
// in scope for the whole assembly).
global using IIS7NativeProvider;
global using Microsoft.Storage.Admin;
global using MgdObjects.Modules.Authorization;
global using MgdObjects.Modules.CachingProfiles;
global using MgdObjects.Modules.CustomHeaders;
global using MgdObjects.Modules.DefaultDocument;
global using MgdObjects.Modules.Fastcgi;
global using MgdObjects.Modules.FtpSessions;
global using MgdObjects.Modules.Handlers;
global using MgdObjects.Modules.HttpErrors;
global using MgdObjects.Modules.IpSecurity;
global using MgdObjects.Modules.IsapiCgi;
global using MgdObjects.Modules.IsapiFilters;
global using MgdObjects.Modules.Management.Authorization;
global using MgdObjects.Modules.MimeMap;
global using MgdObjects.Modules.Modules;
global using MgdObjects.Modules.TraceProviderDefinitions;
global using MgdObjects.Modules.UrlRewrite.Conditions;
global using MgdObjects.Modules.UrlRewrite.Preconditions;
global using MgdObjects.Modules.UrlRewrite.Rule;
global using MgdObjects.Modules.UrlRewrite.RuleServerVariables;
