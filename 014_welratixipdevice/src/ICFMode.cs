using System.Collections;

namespace welratix.ip.device
{
    /// <summary>
    /// A firewall mode: whether the firewall is on, and its rules (port mappings and ICMP
    /// settings) in the order they were added.
    /// </summary>
    public class ICFMode : IEnumerable
    {
        public ICFMode(string name)
        {
            this.name = name;
        }

        public bool Enable { get; set; } = true;

        public void Add(ICFRule rule)
        {
            rules.Add(rule);
        }

        public void Remove(ICFRule rule)
        {
            rules.Remove(rule);
        }

        public bool Contains(ICFRule rule)
        {
            return rules.Contains(rule);
        }

        public void Accept(ICFRuleVisitor visitor)
        {
            foreach (ICFRule rule in rules)
                rule.Accept(visitor);
        }

        public IEnumerator GetEnumerator()
        {
            return rules.GetEnumerator();
        }

        private readonly string name;
        private readonly ArrayList rules = new ArrayList();
    }
}
