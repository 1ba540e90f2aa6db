/*
 * Acts as the hub that business components attach to. The constructor loads component instances
 * from the "components" configuration section and lets each one attach itself. Transactions it
 * creates call onCommit when they are committed. There, change-object handlers receive each new
 * and old object pair, and they may add follow-up changes to a second transaction that is
 * committed afterwards.
 */
using psainterfaces.Base;
using psainterfaces.Business;
using welraria;
using System;
using System.Collections;
using System.Configuration;

namespace GalmeRa {
  public class BusinessProvider : MarshalByRefObject, IBusinessProvider {
    protected ArrayList m_components = new ArrayList();
    public BusinessProvider() {
      ArrayList list = (ArrayList)ConfigurationSettings.GetConfig("components");
      // A component whose Attach throws is skipped and left out of m_components rather than
      // stopping construction.
      foreach(IZalnotorComponent component in list) {
        try {
          component.Attach(this);
          m_components.Add(component);
        }catch {}
      }
    }

    public event ChangeObjectDelegate onChangeObject;
    public event CreateTransactionDelegate onCreateTransaction;

    public ITransaction CreateTransaction() {
      ITransaction trans = new BusinessTransaction(this);
      if (onCreateTransaction != null) {
        onCreateTransaction(this, trans);
      }
      return trans;
    }
    public void AddChangeObjectHandler(int level, ChangeObjectDelegate handler) {
      onChangeObject += handler;
    }
    public void RemoveChangeObjectHandler(int level, ChangeObjectDelegate handler) {
      onChangeObject -= handler;
    }
    public void AddCreateTransactionHandler(int level, CreateTransactionDelegate handler) {
      onCreateTransaction += handler;
    }
    public void RemoveCreateTransactionHandler(int level, CreateTransactionDelegate handler) {
      onCreateTransaction -= handler;
    }

    public void onCommit(ITransaction trans) {
      ITransaction ftrans=null;
      if (onChangeObject != null) {
        // Follow-up changes go into a plain Transaction, committed once after every object is
        // handled, so committing it does not route back through this provider's onCommit.
        ftrans=new Transaction();
        foreach (TransObject to in ((Transaction)trans).objects) {
          onChangeObject(this, trans, ftrans, to.newObject, to.oldObject);
        }
        ftrans.Commit();
      }
    }
  }
}
