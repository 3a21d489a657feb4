using System.ServiceModel;

namespace HistSync
{
    [ServiceContract]
    public interface IHistSyncService
    {
        [OperationContract]
        Package GetLastPackage();

        [OperationContract]
        Package[] GetPackagesForUpdate(int lastId, int max);

        [OperationContract]
        byte[] GetFile(int id);
    }

    #region WebService auto generated proxy

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    public delegate void GetLastPackageCompletedEventHandler(object sender, GetLastPackageCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    public delegate void GetPackagesForUpdateCompletedEventHandler(object sender, GetPackagesForUpdateCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    public delegate void GetFileCompletedEventHandler(object sender, GetFileCompletedEventArgs e);
    #endregion
}
