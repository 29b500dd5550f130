using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web.UI;

internal class ControlIdConverter : StringConverter
{
	private object[] GetControlIds(IContainer container)
	{
		ComponentCollection components = container.Components;
		System.Collections.ArrayList ids = new System.Collections.ArrayList();
		foreach(object o in components)
		{
			Control c = ((IComponent) o) as Control;
			if (c != null && ! UploadHelper.IsNullOrEmpty(c.ID))
				ids.Add(string.Copy(c.ID));
		}
		ids.Sort(System.Collections.Comparer.Default);
		return ids.ToArray();
	}
	public override  StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
	{
		if (context != null && context.Container != null)
		{
			object[] objs = GetControlIds(context.Container);
			if (objs != null)
			{
				return new StandardValuesCollection(objs);
			}
		}
		return null;
	}
	public override  bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context)
	{
		return false;
	}
	public override  bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context)
	{
		return true;
	}
}
