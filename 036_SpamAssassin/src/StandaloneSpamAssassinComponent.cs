/*
 * Plugs the SpamAssassin filter into the business layer. Each transaction gets a singleton
 * SpamFilter object built as SAStandaloneSpamFilter. A change to a spam filter device becomes a
 * set of items on the commit transaction. Those items update the global mode, size and thread
 * limits, rewrite the site and per-mailname configuration files, and signal spamd.
 */
using psainterfaces;
using psacommon;
using System.IO;
using psainterfaces.Devices.Mail.SpamFilter;
using psainterfaces.Business;
using PSA;
using psainterfaces.Base;

namespace SpamAssassin
{
	public class StandaloneSpamAssassinComponent : psainterfaces.Business.IZalnotorComponent
    {
		#region IZalnotorComponent Members

		public void Attach(psainterfaces.Business.IBusinessProvider provider)
		{
			provider.AddChangeObjectHandler(
				psainterfaces.Business.ClassId.CLASS_DEVICE, 
				new ChangeObjectDelegate(onChangeObject));

			provider.AddCreateTransactionHandler(
				psainterfaces.Business.ClassId.CLASS_DEVICE, 
				new psainterfaces.Business.CreateTransactionDelegate(onCreateTransaction));
		}

		public void Detach(psainterfaces.Business.IBusinessProvider provider)
		{
		}

		#endregion

		/// <summary>
		/// Compares the new and old filter objects. oldVal is cast without a check, so both objects
		/// must be ISpamFilter.
		/// </summary>
		protected void onChangeObject(IBusinessProvider sender, ITransaction currentTransaction, 
			ITransaction commitTransaction, ITransactionObject newVal, ITransactionObject oldVal)
		{
			if (newVal is ISpamFilter)
			{
				ISpamFilter new_sf = (ISpamFilter)newVal;
				ISpamFilter old_sf = (ISpamFilter)oldVal;

				if (new_sf.Running != old_sf.Running)
					new StartSpamFilter(commitTransaction, new_sf.Running);

				if (new_sf.Enable != old_sf.Enable || new_sf.EnableUserConfigs != old_sf.EnableUserConfigs)
				{
					SpamFilterModes sfMode;

					// This is the inverse of the mapping in SAStandaloneSpamFilter's constructor.
					// Example: Enable true with EnableUserConfigs false gives SFMode_SiteFilter,
					// and both false gives SFMode_NoFilter.
					if (new_sf.Enable)
						if (new_sf.EnableUserConfigs)
							sfMode=SpamFilterModes.SFMode_BothFilters;
						else
							sfMode=SpamFilterModes.SFMode_SiteFilter;
					else
						if (new_sf.EnableUserConfigs)
							sfMode=SpamFilterModes.SFMode_UserFilter;
						else
							sfMode=SpamFilterModes.SFMode_NoFilter;

					new SetSpamFilterMode(sfMode, commitTransaction);
					// The spamd signal after a mode change is queued only when the filter is to
					// keep running.
					if (new_sf.Running)
						new RestartSpamFilter(commitTransaction);
				}

				// The size, thread and configuration items are queued on every change, even when
				// those values did not change.
				new SetMaxSpamSize(commitTransaction, new_sf.MaxSpamSize);
				new SetMaxSpamThreads(commitTransaction, new_sf.MaxSpamThreads);

				new UpdateSpamFilterConfig(commitTransaction, new_sf,
					MailProviderProxy.MailProviderProxy.SpamFilterSiteConfigsFile());

				if (!string.IsNullOrEmpty(PSAConfig.SpamFilterUserConfigsPath))
				{
					// Only mailnames held in the MailMames collection are saved. With
					// SASpamFilterMailnames, these are the names that have been looked up on this
					// filter object.
					foreach (ISpamFilterMailname sf_mn in (System.Collections.IEnumerable)new_sf.MailMames)
					{
                        string userConfigsPath = Path.Combine(PSAConfig.SpamFilterUserConfigsPath, sf_mn.Name);

						new UpdateSpamFilterMailNameConfig(commitTransaction, sf_mn,
							Path.Combine(userConfigsPath ,"user_prefs"));
					}
				}
			}
		}

		protected void onCreateTransaction(IBusinessProvider sender, ITransaction trans)
		{
			trans.Add("SpamFilter", 
				typeof(ISpamFilter), 
				new welraria.SingletonPrimitiveClassFactory(
				trans, 
				"SpamFilter", 
				typeof(ISpamFilter),
				typeof(SpamAssassin.SAStandaloneSpamFilter))); 
		}
	}
}
