/*
 * Runs one upload request from start to end for a derived handler. ProcessRequest builds an
 * MvcUploader over the context and copies the size and extension limits from GetValidateOption
 * into it. It then lets OnUploaderInit adjust the uploader and calls PreProcessRequest. Only a
 * validation request goes on to fetch the validating file and pass it to OnFileUploaded. An
 * exception there becomes an error reply, otherwise a success reply follows, and both carry
 * whatever SetServerData stored. The finally block disposes the uploader on every path.
 */
using System;

namespace GartaTra
{
    public abstract class MvcHandler : System.Web.IHttpHandler
    {

        MvcUploader _Uploader;
        string _ServerData;
        MvcUploadFile _ValidatingFile;

        public abstract UploaderValidateOption GetValidateOption();

        public abstract void OnUploaderInit(MvcUploader uploader);

        public abstract void OnFileUploaded(MvcUploadFile file);

    

        #region IHttpHandler Members

        /// <summary>
        /// False because each request keeps its uploader, validating file and server data in
        /// instance fields.
        /// </summary>
        bool System.Web.IHttpHandler.IsReusable
        {
            get { return false; }
        }

        void System.Web.IHttpHandler.ProcessRequest(System.Web.HttpContext context)
        {
            MvcUploader uploader = this._Uploader = new MvcUploader(context);
            try
            {

                UploaderValidateOption op = this.GetValidateOption();
                if (op == null)
                {
                    this._Uploader.WriteValidationError("invalid code, GetValidateOption returns null!");
                    return;
                }
                this._Uploader.MaxSizeKB = op.MaxSizeKB;
                this._Uploader.AllowedFileExtensions = op.AllowedFileExtensions;

                this.OnUploaderInit(this._Uploader);

                this._Uploader.PreProcessRequest();

                if (!this._Uploader.IsValidationRequest)
                {
                    //This is not a validation request                
                    return;
                }

                try
                {
                    this._ValidatingFile = this._Uploader.GetValidatingFile();
                    this.OnFileUploaded(this._ValidatingFile);
                }
                catch (Exception ex)
                {
                    // The server data is read after OnFileUploaded returns or throws, so a value
                    // set inside that callback reaches the error reply too.
                    this._Uploader.WriteValidationError(ex.Message, this._ServerData);
                    return;                   
                }
                this._Uploader.WriteValidationOK(this._ServerData);               
                
            }
            finally
            {
                if (uploader != null)
                    uploader.Dispose();
            }
        }

        #endregion

        public MvcUploader Uploader
        {
            get
            {
                return _Uploader;
            }
        }

        /// <summary>
        /// Meant to be called from OnFileUploaded; the string is attached to the success or error
        /// reply that ProcessRequest writes afterwards.
        /// </summary>
        public void SetServerData(string data)
        {
            this._ServerData = data;
        }


    }
}
