/*
 * Copies the attributes of a scheduled-task XML element into a ScheduledTask schema object, with
 * no database access. Optional attributes are checked with HasAttribute so absent ones become
 * null, while the rest use GetAttribute alone, which yields an empty string for a missing
 * attribute.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System.Xml;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class ScheduledTaskDumper : Dumper
        {

            public ScheduledTaskDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            /// <summary>
            /// The period attribute must hold unsigned integer text: uint.Parse throws
            /// FormatException when it is missing or empty and OverflowException for negative
            /// values, and that exception reaches the caller.
            /// </summary>
            public ScheduledTask dumpScheduledTask(XmlElement embeddedScheduledTaskNode)
            {
                ScheduledTask task = new ScheduledTask()
                {
                    sysUserLogin = embeddedScheduledTaskNode.HasAttribute("sys-user-login") ? embeddedScheduledTaskNode.GetAttribute("sys-user-login") : null,
                    isActive = new CBoolean(embeddedScheduledTaskNode.GetAttribute("is-active")),
                    type = embeddedScheduledTaskNode.GetAttribute("type"),
                    phpHandlerId = embeddedScheduledTaskNode.HasAttribute("php-handler-id") ? embeddedScheduledTaskNode.GetAttribute("php-handler-id") : null,
                    phpHandlerType = embeddedScheduledTaskNode.HasAttribute("php-handler-type") ? embeddedScheduledTaskNode.GetAttribute("php-handler-type") : null,
                    phpVersion = embeddedScheduledTaskNode.HasAttribute("php-version") ? embeddedScheduledTaskNode.GetAttribute("php-version") : null,
                    command = embeddedScheduledTaskNode.GetAttribute("command"),
                    arguments = embeddedScheduledTaskNode.GetAttribute("arguments"),
                    description = embeddedScheduledTaskNode.HasAttribute("description") ? embeddedScheduledTaskNode.GetAttribute("description") : null,
                    notify = embeddedScheduledTaskNode.GetAttribute("notify"),
                    emailType = embeddedScheduledTaskNode.GetAttribute("email-type"),
                    email = embeddedScheduledTaskNode.GetAttribute("email"),
                    minute = embeddedScheduledTaskNode.GetAttribute("minute"),
                    hour = embeddedScheduledTaskNode.GetAttribute("hour"),
                    dayOfMonth = embeddedScheduledTaskNode.GetAttribute("day-of-month"),
                    month = embeddedScheduledTaskNode.GetAttribute("month"),
                    dayOfWeek = embeddedScheduledTaskNode.GetAttribute("day-of-week"),
                    period = uint.Parse(embeddedScheduledTaskNode.GetAttribute("period"))
                };

                return task;
            }
        }
    }
}
