/*
 * Declares the shared vocabulary for firewall rules: profile, action, IP version and protocol
 * enums, a factory for Windows Firewall policy and rule objects, and a visitor with one overload
 * per rule type, so callers dispatch on the concrete rule.
 */
using NetFwTypeLib;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace welratix.ip.device
{
    public enum ICFRuleProfile
    {
        DOMAIN = Domain, PRIVATE = Private, PUBLIC = Public,
        /// <summary>
        /// Profiles are bit flags (1, 2, 4) that can be combined; All sets every bit, so it covers
        /// any profile.
        /// </summary>
        Domain = 0x1, Private = 0x2, Public = 0x4, All = int.MaxValue
    }
    [ComVisible(false)]
    public interface INetFwTypeFactory
    {
        INetFwPolicy2 getFwPolicy2();
        INetFwRule getFwRule();
    }
    public enum ICFRuleAction
    {
        BLOCK = Block, ALLOW = Allow,
        Block = 0, Allow = 1, Max = 2
    }
    public interface ICFRuleVisitor
    {
        void visit(PortMapping rule);

        void visit(AllowInboundEchoRequest rule);
        void visit(AllowInboundMaskRequest rule);
        void visit(AllowInboundRouterRequest rule);
        void visit(AllowInboundTimestampRequest rule);
        void visit(AllowOutboundDestinationUnreachable rule);
        void visit(AllowOutboundParameterProblem rule);
        void visit(AllowOutboundSourceQuench rule);
        void visit(AllowOutboundTimeExceeded rule);
        void visit(AllowRedirect rule);
    }
    public enum IPVersion : byte
    {
        V4, V6, ANY,
        Ipv4 = V4
    }
    public enum NatProtocol : byte
    {
        /// <summary>
        /// Values are the IP protocol numbers, 6 for TCP and 17 for UDP.
        /// </summary>
        TCP = 6, UDP = 0x11
    }
}
