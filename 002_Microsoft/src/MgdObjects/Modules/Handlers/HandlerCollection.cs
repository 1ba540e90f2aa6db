/*
 * Holds handler entries. It can append a batch of them, look one up by exact name, and test
 * whether a name exists. Unlike most collections here, name matching uses == and so is
 * case-sensitive.
 */
using System.Collections.Generic;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.Handlers
{
    internal sealed class HandlerCollection : ConfigurationElementCollectionBase<HandlerElement>
    {
        /// <summary>
        /// Appends each handler in list order through base.Add, with no duplicate check; an empty
        /// list changes nothing.
        /// </summary>
        public void AddRange(List<HandlerElement> handlers)
        {
            foreach (HandlerElement element in handlers)
            {
                base.Add(element);
            }
        }

        public HandlerElement Get(string name)
        {
            foreach (HandlerElement element in this)
            {
                // Ordinal, case-sensitive match: "StaticFile" does not match "staticfile".
                if (element.Name == name)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// True exactly when Get finds an element with this name.
        /// </summary>
        public bool exists(string name)
        {
            if (this.Get(name) == null)
            {
                return false;
            }
            return true;
        }

        protected override HandlerElement CreateNewElement(string elementTagName)
        {
            return new HandlerElement();
        }
    }
}
