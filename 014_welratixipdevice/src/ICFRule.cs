namespace welratix.ip.device
{
    /// <summary>
    /// A rule of a firewall mode: a port mapping or one of the nine ICMP settings. Each kind
    /// hands itself to the visitor's matching visit method.
    /// </summary>
    public abstract class ICFRule
    {
        public abstract void Accept(ICFRuleVisitor visitor);
    }

    /// <summary>
    /// An ICMP setting: whether this kind of ICMP message is allowed. The kind is the class, whose
    /// name is the setting's type in winfwmng's commands and in winfw.conf.xml.
    /// </summary>
    public abstract class IcmpSetting : ICFRule
    {
        protected IcmpSetting(bool enable)
        {
            Enable = enable;
        }

        public bool Enable { get; set; }
    }

    public class AllowInboundEchoRequest : IcmpSetting
    {
        public AllowInboundEchoRequest(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowInboundMaskRequest : IcmpSetting
    {
        public AllowInboundMaskRequest(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowInboundRouterRequest : IcmpSetting
    {
        public AllowInboundRouterRequest(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowInboundTimestampRequest : IcmpSetting
    {
        public AllowInboundTimestampRequest(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowOutboundDestinationUnreachable : IcmpSetting
    {
        public AllowOutboundDestinationUnreachable(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowOutboundParameterProblem : IcmpSetting
    {
        public AllowOutboundParameterProblem(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowOutboundSourceQuench : IcmpSetting
    {
        public AllowOutboundSourceQuench(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowOutboundTimeExceeded : IcmpSetting
    {
        public AllowOutboundTimeExceeded(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }

    public class AllowRedirect : IcmpSetting
    {
        public AllowRedirect(bool enable) : base(enable) { }
        public override void Accept(ICFRuleVisitor visitor) { visitor.visit(this); }
    }
}
