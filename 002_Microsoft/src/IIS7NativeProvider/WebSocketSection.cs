/*
 * Gives a typed view of a WebSocket configuration section, where each property reads or writes one
 * named attribute through the base accessors.
 */
using System;

namespace IIS7NativeProvider
{
    using Microsoft.Web.Administration;

    sealed class WebSocketSection : ConfigurationSection
    {
        public bool Enabled
        {
            get { return (bool)this.GetAttributeValue("enabled"); }
            set { this.SetAttributeValue("enabled", value); }
        }

        public TimeSpan PingInterval
        {
            // The getter unboxes the value directly, so the attribute must hold a TimeSpan or the
            // cast throws.
            get { return (TimeSpan)this.GetAttributeValue("pingInterval"); }
            set { this.SetAttributeValue("pingInterval", value); }
        }

		public Int64 ReceiveBufferLimit
		{
			get { return (Int64)this.GetAttributeValue("receiveBufferLimit"); }
			set { this.SetAttributeValue("receiveBufferLimit", value); }
		}
	}
}
