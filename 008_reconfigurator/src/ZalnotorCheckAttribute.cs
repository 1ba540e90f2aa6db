/*
 * Attaches a title and description to a check class; every check class in these files carries one,
 * and both strings stay settable after construction.
 */
namespace reconfigurator
{
   using System;

   public class ZalnotorCheckAttribute : System.Attribute
   {
      public ZalnotorCheckAttribute(string title, string description)
      {
         m_Title = title;
         m_Description = description;
      }

      protected string m_Title;

      public string Title
      {
         get { return m_Title; }
         set { m_Title = value; }
      }

      protected string m_Description;

      public string Description
      {
         get { return m_Description; }
         set { m_Description = value; }
      }
   }
}
