/*
 * Offers the IDs of controls in the design-time container as a sorted, non-exclusive list of
 * choices for a string property, so typed values outside the list are still accepted. Components
 * that are not Controls, or whose ID is empty, are skipped.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;

internal class ControlIdConverter : StringConverter
{
    private object[] GetControlIds(IContainer container)
    {
        ComponentCollection components = container.Components;
        ArrayList ids = new ArrayList();
        foreach (IComponent component in components)
        {
            Control control = component as Control;
            if (control != null && !UploaderUtilities.IsNullOrEmpty(control.ID))
            {
                ids.Add(string.Copy(control.ID));
            }
        }
        // Comparer.Default compares the strings using the current culture.
        ids.Sort(Comparer.Default);
        return ids.ToArray();
    }

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
    {
        if (context != null && context.Container != null)
        {
            object[] ids = this.GetControlIds(context.Container);
            if (ids != null)
            {
                return new StandardValuesCollection(ids);
            }
        }
        // Without a context or a container there are no IDs to offer, so null is returned.
        return null;
    }

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
    {
        // Returning false lets a value that is not in the list be entered.
        return false;
    }

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
        return true;
    }
}
