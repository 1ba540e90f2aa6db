using System;
using System.Collections;

namespace psacommon
{
    /// <summary>
    /// Класс, который инкапсулирует работу с аргументами командной строки.
    /// </summary>
    public class CmdArgsParser
    {
        protected ArrayList m_args = new ArrayList();
        protected Hashtable m_values = new Hashtable();

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="args">массив параметров командной строки</param>
        public CmdArgsParser(string[] args)
        {
            // Splits each argument at the first '=' only. "a=b=c" gives param "a" and value "b=c".
            // An argument starting with '=' is kept whole as the name, with a null value.
            foreach (string s in args)
            {
                string param = null;
                string val = null;
                int i = s.IndexOf('=');
                if (i > 0)
                {
                    param = s.Substring(0, i);
                    val = s.Substring(i + 1);
                }
                else
                    param = s;

                if (m_values.Contains(param))
                    throw new ApplicationException(string.Format("Duplicate parameter {0}", param));

                m_args.Add(param);
                m_values.Add(param, val);
            }
        }

        /// <summary>
        /// Gives positional names to m_args starting at index 1, skipping the program/command slot
        /// at 0. Names beyond the argument count map to null.
        /// </summary>
        public void setNames(string[] names)
        {
            int i = 1;
            foreach (string name in names)
            {
                if (i < m_args.Count)
                    m_values[name] = m_args[i];
                else
                    m_values[name] = null;
                i++;
            }
        }

        /// <summary>
        /// количество численных аргументов (возвращенное Count).
        /// </summary>
        public int Count
        {
            get { return m_args.Count; }
        }

        /// <summary>
        /// доступ к численным аргументам.
        /// </summary>
        public string this[int index]
        {
            get { return (string)m_args[index]; }
        }

        /// <summary>
        /// индекс в массиве численных аргументов.
        /// </summary>
        /// <param name="name">имя аргумента.</param>
        public int Index(string name)
        {
            return m_args.IndexOf(name);
        }

        /// <summary>
        /// доступ по имени аргумента.
        /// </summary>
        public string this[string name]
        {
            get
            {
                // A name present with a null value does not throw. It returns null.
                if (!m_values.ContainsKey(name))
                    throw new Exception(String.Format("Missing expected parameter {0}", name));

                return (string)m_values[name];
            }
        }

        /// <summary>
        /// проверка на наличие аргумента.
        /// </summary>
        /// <param name="name">имя аргумента.</param>
        public bool Contains(string name)
        {
            return m_values.ContainsKey(name);
        }
    }
}
