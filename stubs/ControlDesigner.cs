// Stand-in for the designer host's base class System.Web.UI.Design.ControlDesigner (System.Design).
// Mono has the class, but its constructor and Initialize throw NotImplementedException, so the
// library's designers could not be called there. This one keeps the control it is given
// (ComponentDesigner.Initialize) and writes the control's markup. GartaTra.csproj builds it only
// off Windows; on Windows the framework's class is used.
using System.ComponentModel.Design;
using System.IO;

namespace System.Web.UI.Design
{
    public class ControlDesigner : ComponentDesigner
    {
        public virtual string GetDesignTimeHtml()
        {
            StringWriter sw = new StringWriter();
            ((Control)Component).RenderControl(new HtmlTextWriter(sw));
            return sw.ToString();
        }
    }
}
