/*
 * Declares two designers that add nothing to UploaderDesigner, so both controls get their design
 * view from it.
 */
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.ComponentModel.Design;
using System.Web.UI.Design;


namespace GartaTra.Design
{
    public class UploadPersistedFileDesigner:UploaderDesigner
    {        
    }

    public class UploadAttachmentsDesigner : UploaderDesigner
    {
    }
}
