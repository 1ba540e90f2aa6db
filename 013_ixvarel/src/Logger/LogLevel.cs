using System;

namespace ixvarel.Logger
{
///<summary>
/// Represents the level of a log message.
/// </summary>
[FlagsAttribute()]
public enum LogLevel : byte
{
	/// <summary>
	/// Trace level message.
	/// </summary>
	Trace = 0x01,

	/// <summary>
	/// Debug level message.
	/// </summary>
	Debug = 0x02,

	/// <summary>
	/// Informational level message.
	/// </summary>
	Info = 0x04,

	/// <summary>
	/// Warning level message.
	/// </summary>
	Warning = 0x08,

	/// <summary>
	/// Error level message.
	/// </summary>
	Error = 0x10,

	/// <summary>
	/// Message for admin.
	/// </summary>
	Admin = 0x20
}

}
