using System;

namespace psainterfaces.Base
{
	public enum CompareOperator
	{
		CMP_EQ,
	}

	/// <summary>
	/// A condition of an object query.
	/// </summary>
	public class QueryCondition
	{
	}

	/// <summary>
	/// Makes and finds business objects; factories registered by name and requested type answer
	/// in turn.
	/// </summary>
	public interface IClassFactory
	{
		ITransactionObject[] GetObjects(Type requiredType, QueryCondition[] condition);
		ITransactionObject[] GetObjects(Type requiredType, string fieldName, object val, CompareOperator compareOperator);
		ITransactionObject[] GetObjects(Type requiredType, string fieldName, object val);
		ITransactionObject CreateObject(string name, object[] parameters);
		ITransactionObject CreateObject(string name);
		ITransactionObject GetObject(Type requiredType, Guid id);
		ITransactionObject GetObject(Type requiredType);
		void Add(string name, Type requiredType, IClassFactory classFactory);
		void Remove(string name, Type requiredType, IClassFactory classFactory);
	}
}
