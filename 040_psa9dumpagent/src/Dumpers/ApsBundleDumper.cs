/*
 * Turns a filter id from the object parameters into an ApsBundle holding that filter, its type and
 * its property name/value items. The filter and its items are read with two database queries in
 * that order. A missing parameter, a missing filter row or any query failure yields null rather
 * than an exception, and a failure also adds a warning.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;

namespace psa9dumpagent.Dumpers
{
	sealed class ApsBundleDumper : Dumper
	{
		public const string APS_BUNDLE_FILTER_ID = "aps_bundle_filter_id";

		public ApsBundleDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		public ApsBundle dumpApsBundle(IDictionary<string, string> objectParams)
		{
			// Without a filter id there is nothing to look up, so the caller gets null instead of
			// an empty bundle.
			if (!objectParams.ContainsKey(APS_BUNDLE_FILTER_ID))
			{
				return null;
			}

			ApsBundle bundle = new ApsBundle();
			// The filter may come back null, leaving the bundle with no filter.
			bundle.filter = dumpApsBundleFilter(objectParams[APS_BUNDLE_FILTER_ID]);

			return bundle;
		}

		private ApsBundleFilter dumpApsBundleFilter(string filterId)
		{
			try
			{
				ApsBundleFilter filter = null;
				using (var rs = Db.query("SELECT `type` FROM `smb_apsBundleFilters` WHERE `id` = ?", filterId))
				{
					// An unknown id gives null without a warning; only exceptions are reported.
					if (!rs.next())
					{
						return null;
					}

					filter = new ApsBundleFilter();
					filter.type = new ApsBundleFilter.FilterTypeEnry(rs.getEnum<ApsBundleFilter.FilterType>("type"));
				}
			
				var filterItems = new System.Collections.Generic.List<ApsBundleFilterItem>();

				using(var p = Db.query("SELECT `propertyName`, `propertyValue` FROM `smb_apsBundleFilterItems` WHERE `filterId` = ?", filterId))
				{
					while(p.next())
					{
						filterItems.Add(new ApsBundleFilterItem(p["propertyName"], p["propertyValue"]));
					}
				}
				// The filter is non-null here because the no-row case has already returned.
				filter.items = filterItems;

				return filter;
			}
			catch (Exception ex)
			{
				// Both queries are covered, so a failure while reading items drops the whole
				// filter, not only its items.
				DumpEnv.addWarning("Unable to dump Marketplace Catalog Filters", ex.Message);
			}

			return null;
		}
	}
}
