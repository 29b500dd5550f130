/*
 * Builds the design-time HTML for uploader controls by letting the control render its own design
 * view into a string. When rendering throws, the exception text is shown in the designer instead
 * of markup.
 */
using System;
using System.IO;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.ComponentModel.Design;
using System.Web.UI.Design;
using System.ComponentModel;


namespace GartaTra.Design
{
    public class UploaderDesigner : ControlDesigner
    {


        //输出设计时的html代码..
        public override string GetDesignTimeHtml()
        {
            try
            {
                return GetHTML();
            }
            catch (Exception e)
            {
                // Returning the exception text keeps the designer surface working and shows the
                // failure where the control would appear.
                return e.ToString();
            }
        }

        protected virtual string GetHTML()
        {
            // The cast needs the designed component to be an Uploader or a subclass; any other
            // type throws here, and the catch above shows that error.
            Uploader uploader = (Uploader)Component;

            StringWriter sw = new StringWriter();
            HtmlTextWriter writer = new HtmlTextWriter(sw);

            uploader.RenderDesignModeInternal(writer);

            return sw.ToString();

        }
    }
}
