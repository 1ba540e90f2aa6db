/*
 * Returns the subscription properties of an object as a name-to-value dictionary, joining
 * SubscriptionProperties to Subscriptions by id and filtering on object id and type.
 */
using psadumpagent;
using System.Collections.Generic;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class SubscriptionProperties : Dumper
        {
            public SubscriptionProperties(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            public IDictionary<string, string> ByObjectId(string objectId, string subscriptionType)
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();

                using (PSASQLRecordSet recordSet = Db.query("SELECT `name`, `value` FROM SubscriptionProperties INNER JOIN Subscriptions ON SubscriptionProperties.subscription_id = Subscriptions.id WHERE Subscriptions.object_id = ? AND Subscriptions.object_type = '?'", objectId, subscriptionType))
                {
                    while (recordSet.next())
                    {
                        // Dictionary.Add throws ArgumentException if the same name comes back
                        // twice, for example from two matching subscriptions; values are kept raw,
                        // not Base64-encoded.
                        dictionary.Add(recordSet["name"], recordSet["value"]);
                    }
                }

                return dictionary;
            }
        }
    }
}
