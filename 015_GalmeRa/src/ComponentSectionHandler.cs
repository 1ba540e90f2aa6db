/*
 * Builds the component list for a configuration section by instantiating the type named in each
 * element's "type" attribute. An element is skipped if it lacks the attribute, names an
 * unresolvable type or is not an IZalnotorComponent. Non-element nodes such as comments are
 * ignored.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Collections;
using psainterfaces.Business;

namespace GalmeRa {
  public class ComponentSectionHandler : IConfigurationSectionHandler {
    public ComponentSectionHandler() {
    }
    public object Create(object parent, object configContext, System.Xml.XmlNode section) {
      ArrayList list = new ArrayList();
      foreach (XmlNode item in section.ChildNodes) {
        if (item.NodeType == XmlNodeType.Element) {
          try {
            object o = System.Activator.CreateInstance(System.Type.GetType(item.Attributes["type"].Value));
            IZalnotorComponent comp = (IZalnotorComponent)o;
            list.Add(comp);
          }catch {}
        }
      }

      return list;
    }
  }
}
