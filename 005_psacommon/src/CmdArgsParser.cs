using System;
using System.Collections;

namespace psacommon
{
	/// <summary>
	/// Helper to parse de command file
	/// Command file handled in next format
	/// Programm param1=value1 param2=value2 param3 param4 param5=value3
	/// </summary>
	public class CmdArgsParser
	{
		protected ArrayList m_args = new ArrayList();
		protected Hashtable m_values = new Hashtable();

		/// <summary>
		/// Each argument is split at its first '=' into a name and a value. An argument with no '='
		/// keeps its whole text as the name and gets a null value. Duplicate names throw.
		/// </summary>
		public CmdArgsParser(string[] args)
		{
			foreach( string arg in args )
			{				
				string aName = null;
				string aValue = null;
				int nDelimiterPos = arg.IndexOf('=');
				// The test is "> 0", so an argument that starts with '=' becomes a name as a
				// whole. For example, "a=b=c" gives name "a" and value "b=c".
				if(nDelimiterPos > 0)
				{
				  aName = arg.Substring(0,nDelimiterPos);
				  aValue = arg.Substring(nDelimiterPos+1);					
				}
				else
				{
					aName = arg;
				}
				if ( m_values.Contains(aName) )
				{
					throw new ApplicationException(string.Format("Duplicate parameter {0}",aName));
				}
				m_args.Add(aName);
				m_values.Add(aName,aValue);
			}
		}

		/// <summary>
		/// Maps positional arguments to names: names[0] gets argument 1, names[1] gets argument 2,
		/// and so on. Argument 0 is the program name and is skipped. Names without a matching
		/// position get null, and existing entries are overwritten.
		/// </summary>
		public void setNames(params string[] names)
		{
			int i=1;
			foreach( string name in names )
			{
				if ( i < m_args.Count)
				{
					m_values[name] = m_args[i];					
				}
				else
				{
					m_values[name] = null;
				}
				i++;
			}
		}

		/// <summary>
		/// Return count of added arguments
		/// Note: 0 position return program name
		/// </summary>
		public int Count { get { return m_args.Count; } }

		/// <summary>
		/// Return argument at index
		/// Note:
		///			0 position return program name
		/// </summary>
		public string this[int index] { get { return (string)m_args[index]; } }

		/// <summary>
		/// Return argument index in arguments list
		/// -1 if argument not found
		/// </summary>
		/// <param name="name">Argument name</param>
		/// <returns>argument index</returns>
		public int Index( string name )
		{
			return m_args.IndexOf(name);
		}

		/// <summary>
		/// Return argument by its name
		/// Or null if argument without value
		/// throw exception if argument not exist!
		/// </summary>
		public string this[string name] { get { 
				// This throws when the name is absent. That keeps "absent" apart from "present
				// without a value", which returns null.
				if(!m_values.ContainsKey(name))							
					throw new Exception(string.Format("Missing expected parameter {0}",name));
				return (string)m_values[name]; 
		} }

		/// <summary>
		/// Check is argument exist in command file
		/// </summary>
		/// <param name="name">Argument name</param>
		/// <returns>true if argument exist</returns>
		public bool Contains(string name)
		{
			return m_values.ContainsKey(name);
		}
	}
}
