/*
 * Exposes the applicationPoolsControl child element of an application pools configuration section
 * through a typed property that looks the element up on first read and caches it.
 */
using Microsoft.Web.Administration;
using System;

[System.Reflection.DefaultMember("Item")]
internal sealed class ApplicationPoolsSection : ConfigurationSection
{
    /// <summary>
    /// Stays null until the first read.
    /// </summary>
    private ApplicationPoolsControlElement m_applicationPoolsControl;

    public ApplicationPoolsControlElement ApplicationPoolsControl
    {
        get
        {
            if (null == m_applicationPoolsControl)
            {
                this.m_applicationPoolsControl = (ApplicationPoolsControlElement)this.GetChildElement("applicationPoolsControl", typeof(ApplicationPoolsControlElement));
            }
            return this.m_applicationPoolsControl;
        }
    }

    public ApplicationPoolsSection()
    {
    }
}
