/*
 * Dumps the subscription of an object given by id and type: lock, sync and custom flags, an
 * optional external id, the plans linked through PlansSubscriptions with their quantities and
 * template uuids, and for domains the subscription properties as Base64 text. Each Subscriptions
 * row is handled in its own try, so a failing row is reported as a warning and skipped. When
 * several rows match, later rows overwrite the fields set by earlier ones.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;
using System.Text;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class SubscriptionDumper : TemplateDumper
        {
            public SubscriptionDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            /// <summary>
            /// Returns a Subscription in every case; with no matching row it is a new object with
            /// nothing set.
            /// </summary>
            public Subscription getSubscription(string objectId, string objectType)
            {
                Subscription subscription = new Subscription();
                using (PSASQLRecordSet recordSet = Db.query("SELECT * FROM `Subscriptions` WHERE `object_id` = ? AND `object_type` = '?'", objectId, objectType))
                {
                    while (recordSet.next())
                    {
                        try
                        {
                            fillSubscriptionFromRs(subscription, recordSet);
                            // Plans are looked up by the Subscriptions row id, not by objectId.
                            subscription.plan = getPlan(recordSet["id"]);

                            // The type check is exact and case-sensitive; other object types get
                            // no properties.
                            if (objectType == "domain")
                            {
                                dumpDomainSubscriptionProperties(subscription, objectId);
                            }
                        }
                        catch (Exception e)
                        {
                            DumpEnv.addWarning(string.Format("Cannot backup subscription of '{0}' with id '{1}'", objectType, objectId), e.Message);
                            DumpEnv.ignoreException(e);
                        }
                    }
                }

                return subscription;
            }

            /// <summary>
            /// externalId is left unset when the column is empty.
            /// </summary>
            private void fillSubscriptionFromRs(Subscription subscription, PSASQLRecordSet rs)
            {
                subscription.locked = new CBoolean(rs["locked"]);
                subscription.synchronized = new CBoolean(rs["synchronized"]);
                subscription.custom = new CBoolean(rs["custom"]);

                if (!string.IsNullOrEmpty(rs["external_id"]))
                {
                    subscription.externalId = rs["external_id"];
                }
            }

            /// <summary>
            /// Returns one Plan per link whose template exists; links to a missing template are
            /// logged and skipped.
            /// </summary>
            private List<Plan> getPlan(string subscriptionId)
            {
                List<Plan> plans = new List<Plan>();
                using (PSASQLRecordSet recordSet = Db.query("SELECT `plan_id`, `quantity` FROM `PlansSubscriptions` WHERE `subscription_id` = ?", subscriptionId))
                {
                    while (recordSet.next())
                    {
                        string planId = recordSet[0];
                        string quantity = recordSet[1];
                        using (PSASQLRecordSet tempRs = Db.query("SELECT `uuid`, `type` FROM `Templates` WHERE `id` = ?", planId))
                        {
                            if (!tempRs.next())
                            {
                                DumpEnv.addWarning(string.Format("Cannot backup subscription item with id '{0}': Template with id '{1}' is not found", Db.escape(subscriptionId), Db.escape(planId)));
                                // continue leaves the using block, so tempRs is disposed before
                                // the next link is read.
                                continue;
                            }

                            // The Plan is built from the quantity text and the template uuid.
                            Plan tempPlan = new Plan(quantity, tempRs[0]);

                            // Only templates of type "domain_addon" are flagged as add-ons; others
                            // leave is_addon unset.
                            if (tempRs[1] == "domain_addon")
                            {
                                tempPlan.is_addon = new psadumpschema.Types.CBoolean(true);
                            }
                            plans.Add(tempPlan);
                        }
                    }
                }
                return plans;
            }

            private void dumpDomainSubscriptionProperties(Subscription subscription, string domainId)
            {
                if (subscription == null)
                {
                    return;
                }

                List<NameValueElement> propertyList = new List<NameValueElement>();
                // Properties are selected by domain id through the join, not taken from the
                // subscription object passed in.
                using (PSASQLRecordSet recordSet = Db.query("SELECT `name`, `value` FROM SubscriptionProperties INNER JOIN Subscriptions ON SubscriptionProperties.subscription_id = Subscriptions.id WHERE Subscriptions.object_id = ? AND Subscriptions.object_type = 'domain'", domainId))
                {
                    while (recordSet.next())
                    {
                        // Values are stored as Base64 of their UTF-8 bytes, e.g. "abc" becomes
                        // "YWJj", so any characters end up as plain ASCII text.
                        propertyList.Add(new psadumpschema.Types.NameValueElement(recordSet["name"], Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(recordSet["value"]))));
                    }
                }

                // The properties element is set only when at least one property was found.
                if (propertyList.Count > 0)
                {
                    subscription.properties = new psadumpschema.SubscriptionProperties();
                    subscription.properties.property = propertyList;
                }
            }

        }
    }
}
