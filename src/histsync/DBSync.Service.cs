using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace HistSync
{
    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ZalviLorWebServiceSoap", Namespace = "http://packages.example/")]
    public class ZalviLorWebService : SoapHttpClientProtocol
    {
        private SendOrPostCallback GetLastPackageOperationCompleted;
        private SendOrPostCallback GetPackagesForUpdateOperationCompleted;
        private SendOrPostCallback GetFileOperationCompleted;

        public ZalviLorWebService()
        {
            this.Url = "http://packages.example/ZalviLorWebService.asmx";
        }

        public ZalviLorWebService(string url)
        {
            this.Url = url;
        }

        public event GetLastPackageCompletedEventHandler GetLastPackageCompleted;
        public event GetPackagesForUpdateCompletedEventHandler GetPackagesForUpdateCompleted;
        public event GetFileCompletedEventHandler GetFileCompleted;

        [SoapDocumentMethod("http://packages.example/GetLastPackage", RequestNamespace = "http://packages.example/", ResponseNamespace = "http://packages.example/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Package GetLastPackage()
        {
            object[] results = this.Invoke("GetLastPackage", new object[0]);
            return (Package)results[0];
        }

        public IAsyncResult BeginGetLastPackage(AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetLastPackage", new object[0], callback, asyncState);
        }

        public Package EndGetLastPackage(IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return (Package)results[0];
        }

        public void GetLastPackageAsync()
        {
            this.GetLastPackageAsync(null);
        }

        public void GetLastPackageAsync(object userState)
        {
            if (this.GetLastPackageOperationCompleted == null)
                this.GetLastPackageOperationCompleted = new SendOrPostCallback(this.OnGetLastPackageOperationCompleted);
            this.InvokeAsync("GetLastPackage", new object[0], this.GetLastPackageOperationCompleted, userState);
        }

        private void OnGetLastPackageOperationCompleted(object arg)
        {
            if (this.GetLastPackageCompleted != null)
            {
                var invokeArgs = (InvokeCompletedEventArgs)arg;
                this.GetLastPackageCompleted(this, new GetLastPackageCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod("http://packages.example/GetPackagesForUpdate", RequestNamespace = "http://packages.example/", ResponseNamespace = "http://packages.example/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Package[] GetPackagesForUpdate(int lastId, int max)
        {
            object[] results = this.Invoke("GetPackagesForUpdate", new object[] { lastId, max });
            return (Package[])results[0];
        }

        public IAsyncResult BeginGetPackagesForUpdate(int lastId, int max, AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetPackagesForUpdate", new object[] { lastId, max }, callback, asyncState);
        }

        public Package[] EndGetPackagesForUpdate(IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return (Package[])results[0];
        }

        public void GetPackagesForUpdateAsync(int lastId, int max)
        {
            this.GetPackagesForUpdateAsync(lastId, max, null);
        }

        public void GetPackagesForUpdateAsync(int lastId, int max, object userState)
        {
            if (this.GetPackagesForUpdateOperationCompleted == null)
                this.GetPackagesForUpdateOperationCompleted = new SendOrPostCallback(this.OnGetPackagesForUpdateOperationCompleted);
            this.InvokeAsync("GetPackagesForUpdate", new object[] { lastId, max }, this.GetPackagesForUpdateOperationCompleted, userState);
        }

        private void OnGetPackagesForUpdateOperationCompleted(object arg)
        {
            if (this.GetPackagesForUpdateCompleted != null)
            {
                var invokeArgs = (InvokeCompletedEventArgs)arg;
                this.GetPackagesForUpdateCompleted(this, new GetPackagesForUpdateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod("http://packages.example/GetFile", RequestNamespace = "http://packages.example/", ResponseNamespace = "http://packages.example/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] GetFile(int id)
        {
            object[] results = this.Invoke("GetFile", new object[] { id });
            return (byte[])results[0];
        }

        public IAsyncResult BeginGetFile(int id, AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetFile", new object[] { id }, callback, asyncState);
        }

        public byte[] EndGetFile(IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return (byte[])results[0];
        }

        public void GetFileAsync(int id)
        {
            this.GetFileAsync(id, null);
        }

        public void GetFileAsync(int id, object userState)
        {
            if (this.GetFileOperationCompleted == null)
                this.GetFileOperationCompleted = new SendOrPostCallback(this.OnGetFileOperationCompleted);
            this.InvokeAsync("GetFile", new object[] { id }, this.GetFileOperationCompleted, userState);
        }

        private void OnGetFileOperationCompleted(object arg)
        {
            if (this.GetFileCompleted != null)
            {
                var invokeArgs = (InvokeCompletedEventArgs)arg;
                this.GetFileCompleted(this, new GetFileCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        public new void CancelAsync(object userState)
        {
            base.CancelAsync(userState);
        }
    }

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://packages.example/")]
    public class Package
    {
        private int updateIdField;
        private DateTime timeStampField;
        private string descriptionField;

        public int UpdateId
        {
            get { return this.updateIdField; }
            set { this.updateIdField = value; }
        }

        public DateTime TimeStamp
        {
            get { return this.timeStampField; }
            set { this.timeStampField = value; }
        }

        public string Description
        {
            get { return this.descriptionField; }
            set { this.descriptionField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class GetLastPackageCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetLastPackageCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public Package Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return (Package)this.results[0];
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class GetPackagesForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetPackagesForUpdateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public Package[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return (Package[])this.results[0];
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("wsdl", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class GetFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetFileCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public byte[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return (byte[])this.results[0];
            }
        }
    }
}
