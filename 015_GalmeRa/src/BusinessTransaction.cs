/*
 * When committed, this transaction first lets its provider run change-object handlers on its
 * objects, and only then does the base commit.
 */
using psainterfaces.Base;
using psainterfaces.Business;
using welraria;

namespace GalmeRa {
  public class BusinessTransaction : Transaction {
    protected BusinessProvider m_provider;

    public BusinessTransaction(BusinessProvider provider) {
      m_provider = provider;
    }

    public override void Commit() {
      m_provider.onCommit(this);
      base.Commit();
    }
  }
}
