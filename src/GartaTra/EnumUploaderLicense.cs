/*
 * Declares a [Flags] enumeration whose only member has the value 0, the same as no flags set.
 */
using System;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Security.Cryptography;


namespace GartaTra
{
    [Flags]
    public enum EnumUploaderLicense
    {
        AjaxUploader4 = 0,
    }
}
