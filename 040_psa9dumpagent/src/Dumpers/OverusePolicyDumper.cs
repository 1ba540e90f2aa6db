/*
 * Turns the OveruseBlock, OveruseSuspend and OveruseNotify parameters into a single overuse policy
 * name. With blocking on, suspend gives "block", and otherwise notify chooses between
 * "not_suspend_notify" and "not_suspend". With blocking off, only notify matters and gives
 * "notify" or "normal".
 */
using System;
using System.Collections.Generic;

namespace psa9dumpagent.Dumpers
{
    internal sealed class OverusePolicyDumper : Dumper
    {
        private const string PARAM_OVERUSE_BLOCK = "OveruseBlock";
        private const string PARAM_OVERUSE_NOTIFY = "OveruseNotify";
        private const string PARAM_OVERUSE_SUSPEND = "OveruseSuspend";
        public OverusePolicyDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {

        }

        public String getOverusePolicy(IDictionary<string, string> parameters)
        {
            // A missing key counts as false. Block is compared against "True" without regard to
            // case, but suspend and notify must be exactly "true".
            String overuseBlock = parameters.ContainsKey(PARAM_OVERUSE_BLOCK) ? parameters[PARAM_OVERUSE_BLOCK] : null;
            bool overuseSuspend = parameters.ContainsKey(PARAM_OVERUSE_SUSPEND) && parameters[PARAM_OVERUSE_SUSPEND] == "true";
            bool overuseNotify = parameters.ContainsKey(PARAM_OVERUSE_NOTIFY) && parameters[PARAM_OVERUSE_NOTIFY] == "true";

            if (String.Compare(overuseBlock, Boolean.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (!overuseSuspend)
                {
                    if (!overuseNotify)
                    {
                        return "not_suspend";
                    }
                    else
                    {
                        return "not_suspend_notify";
                    }
                }
                else
                {
                    return "block";
                }
            }
            else
            {
                // OveruseSuspend is ignored on this path.
                if (!overuseNotify)
                {
                    return "normal";
                }
                else
                {
                    return "notify";
                }
            }
        }
    }
}
