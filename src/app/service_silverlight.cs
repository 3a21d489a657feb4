/*
 * Builds the sync configuration and the clients that read from a package source, plus the proxy
 * server that re-exposes one of those sources. DbSyncContext turns the -url argument into a source
 * Uri, reads the connections file into named connection strings and hands out script commands per
 * connection. It picks SQL Server or Sqlite by whether the string mentions an initial catalog.
 * HistSyncWebServiceClient, HistSyncWcfClient and HistSyncNetFileClient implement IHistSyncService
 * over HTTP, net.tcp and a local packages folder. ProxyServer is a process-wide singleton that
 * must be set up with Init before Instance is read; it forwards each call to the service built for
 * its context.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

using Aoc;
using Aoc.Collections;

using ZalviLor;
using ZalviLor.Commands;

namespace HistSync
{
    /*
     * MODE        TARGET                               CONNECTION     LISTEN   NOTES
     *  AOC        -> aonline http webservice           HTTP                    db update from aonline
     * Proxy SRV   -> HISTSYNC proxy webservice         Proxy          YES      db proxy  (-proxy option)
     *  Client     -> HISTSYNC proxy webservice         Proxy                   use db proxy as source (-url proxy://)
     *  NET        -> packages directory                Local                   db update from packages folder (-url net://)
     */

    public enum SqlProvider
    {
        MSSql,
        Sqlite
    }

    /// <summary>
    /// GetSqlScriptCommand passes the connection name, not the connection string;
    /// SqlScriptCommandFactory looks the string up from that name.
    /// </summary>
    public delegate SqlScriptCommand CommandFactory(string conn);

    /// <summary>
    /// In proxy mode LoadConnections is never called, so the connection tables stay null and only
    /// Uri, ProxyUrl and the mode properties are usable.
    /// </summary>
    public class DbSyncContext
    {
        #region Fields
        readonly public Uri Uri;
        /// <summary>
        /// Listen address in host:port form; it matters only in proxy mode.
        /// </summary>
        readonly public string ProxyUrl;
        // connection configuration
        DSi<string> connections_;
        DSi<CommandFactory> connectionsSqlCommands_;
        DSi<AocSyncSql> connectionsSQ_;
        // update interval 
        readonly public double CycleDuration = 30; 
        #endregion

        public DbSyncContext(string uri, string listen = "localhost:7777")
        {
            ProxyUrl = listen;
            if (uri == null || uri != (rx)(rx_i)@"^(proxy|aonline|net)://(.+)$")
            {
                Logger.WriteError("ERROR: missing/bad '-url' arg");
                Environment.Exit(1);
            }
            if (rx.D1.ToLower() == "aonline")
            {
                Uri = new Uri("http://" + rx.D2 + "/ZalviLorWebService.asmx");
            }
            else if (rx.D1.ToLower() == "net")
            {
                Uri = new Uri("file://" + rx.D2);
            }
            else
            {
                Uri = new Uri("net.tcp://" + rx.D2 + "/ZalviLorProxyService.svc");
            }

            // Start passes null when -listen is absent, which replaces the parameter default, so
            // proxy mode restores localhost:7777 here.
            if (IsProxy)
            {
                if (String.IsNullOrEmpty(ProxyUrl))
                {
                    ProxyUrl = "localhost:7777";
                }
            }
            else
            {
                // Must run after Uri is set, because LoadConnections reads IsFromNetUpdate, which
                // depends on ConnectedTo and therefore on Uri.
                LoadConnections();
            }
        }

        public bool IsProxy
        {
            // Reads the global -proxy option on each call rather than storing it.
            get { return Args.bopt("-proxy");  }
        }

        public bool IsFromNetUpdate
        {
            get { return !IsProxy && ConnectedTo == "Net"; }
        }

        /// <summary>
        /// Classifies the source by the prefix of the Uri built in the constructor: net.tcp is
        /// Proxy, file is Net, and anything else, i.e. http, is A-online.
        /// </summary>
        public string ConnectedTo
        {
            get
            {
                // REMARK: this is a source connection
                //         Proxy mode connection will be 'ask ourself' 
                String scheme = Uri.ToString();
                if (scheme.StartsWith("net.tcp"))
                    return "Proxy";
                else if (scheme.StartsWith("file"))
                    return "Net";
                else
                    return "A-online";
            }
        }

        public string[] Connections
        {
            get { return connections_.Keys.ToArray(); }
        }

        public SqlProvider GetProvider(string name)
        {
            // Any connection string without an initial catalog part is treated as Sqlite.
            return (connections_[name] == (rx)(rx_i)@"initial\s+catalog")? SqlProvider.MSSql: SqlProvider.Sqlite;
        }
#pragma warning disable 0612
        public AocSyncSql GetSyncQ(string name)
        {
            return new AocSyncSql(connections_[name]);
        }
#pragma warning restore 0612

        /// <summary>
        /// Unknown names throw before the assert; the assert checks that both tables hold the name,
        /// which LoadConnections keeps true by adding to both together.
        /// </summary>
        public SqlScriptCommand  GetSqlScriptCommand(string connectionName)
        {
            if (!connectionsSqlCommands_.ContainsKey(connectionName))
                throw new Exception("unkown connection name: " + connectionName);
            Trace.Assert(connections_.ContainsKey(connectionName), "internal error - not in connection " + connectionName);
            return connectionsSqlCommands_[connectionName](connectionName);
        }

        public string GetConnectionString(string name)
        {
            return connections_[name];
        }


        public override string ToString()
        {
            var str = String.Format("HistSync connect to {0} at {1}:{2}", ConnectedTo, Uri.Host, Uri.Port);
            if (IsProxy)
                str += " listen on " + ProxyUrl;

            return str;
        }

        //----------------------------------------
        //  IMPELET
        //----------------------------------------

        void LoadConnections()
        {
            // Reads the connections file in the current directory. Comment lines, lines not shaped
            // as name = value and values without Data Source= are skipped. The capture after Data
            // Source= includes the rest of the string, so the initial catalog test sees every
            // later part. SQL Server strings are kept as written but rejected in Net mode. Any
            // other value is taken as a Sqlite file path and made absolute, e.g. main = Data
            // Source=db\z.db is stored as Data Source= plus the full path of db\z.db under the
            // current directory.
            connections_ = new DSi<string>();
            connectionsSqlCommands_ = new DSi<CommandFactory>();
            foreach (var line in File.ReadAllLines("connections"))
            {
                if (line == (rx)@"^\s*\#.*$")  // ignore comment lines
                    continue;
                if (line != (rx)@"^\s*(\w+)\s*=\s*(.+)$")  // parse correct lines only
                    continue;

                var name = rx.D1;
                var connection = rx.D2;
                if (connection != (rx)(rx_i)@"Data Source=(.+)$")
                    continue;
                var source = rx.D1;
                if (source == (rx)(rx_i)@"initial\s+catalog")
                {
                    if (IsFromNetUpdate)
                    {
                        var err = "Could't update Sql Server DB from Net Mode (SQLLite DB) " ;
                        Logger.WriteError(err);
                        throw new Exception(err);
                    }
                }
                else
                {
                    connection = "Data Source=" + Path.GetFullPath(source);
                }
                connections_.Add(name, connection);
                connectionsSqlCommands_.Add(name, SqlScriptCommandFactory);
            }
            // At least one usable line is required; otherwise the constructor throws.
            if (connectionsSqlCommands_.Count == 0)
                throw new Exception("no connections declared. secc 'connections'");
        }

#pragma warning disable 0612
        /// <summary>
        /// SQL Server connections get a command running daily.sql and Sqlite connections one
        /// running daily.sqlite; both then share the settings below.
        /// </summary>
        public SqlScriptCommand SqlScriptCommandFactory(String name)
        {
            SqlScriptCommand cmd = null;

            if (GetProvider(name) == SqlProvider.MSSql)
            {
                cmd = new SqlScriptCommand { Script = "daily.sql" };
            }
            else //  (GetProvider(name) == SqlProvider.Sqlite)
            {
                cmd = new SqliteScriptCommand { Script = "daily.sqlite" };
            }
        
            // common part
            cmd.ConnectionString = connections_[name];
            cmd.InputKind = SqlInputKind.Script;  // input from script file
            cmd.Invoker = SqlInvokeKind.Process; // call sqlcmd or sqlite3 executables
            return cmd;
        }
#pragma warning restore 0612
    }

    //----------------------------------------
    //  CLIENT API Interface Classes
    //----------------------------------------

    /// <summary>
    /// web service sync code to provide common client side interface 
    /// </summary>
    public class HistSyncWebServiceClient : ZalviLorWebService, IHistSyncService
    {
        /// <summary>
        /// The interface's members are supplied by the ZalviLorWebService base class; this type
        /// only adds the IHistSyncService identity so callers can treat every source alike.
        /// </summary>
        public HistSyncWebServiceClient(String url) : base(url) { }
    }

    /// <summary>
    /// wcf sync code to provide common client side interface 
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    class HistSyncWcfClient : ClientBase<IHistSyncService>, IHistSyncService
    {
        public HistSyncWcfClient()
        { }

        public HistSyncWcfClient(string endpointConfigurationName) :
            base(endpointConfigurationName)
        { }

        public HistSyncWcfClient(string endpointConfigurationName, string remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        { }

        public HistSyncWcfClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        { }

        public HistSyncWcfClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
        { }

        #region IHistSyncService Members

        public Package GetLastPackage()
        {
            // Calls go straight to the WCF channel, so transport faults surface as exceptions to
            // the caller.
            return Channel.GetLastPackage();
        }

        public Package[] GetPackagesForUpdate(int startPkgId, int length)
        {
            return Channel.GetPackagesForUpdate(startPkgId, length);
        }

        public byte[] GetFile(int pkgId)
        {
            return Channel.GetFile( pkgId);
        }

        #endregion
        

        /// <summary>
        /// Builds a net.tcp binding with security mode None and with both message size and array
        /// length raised to Int32.MaxValue, so a whole package returned by GetFile fits in one
        /// message.
        /// </summary>
        public static HistSyncWcfClient Create(string uri)
        {
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxArrayLength = Int32.MaxValue;
            NetTcpBinding tcpBinding = new NetTcpBinding();
            tcpBinding.MaxReceivedMessageSize = int.MaxValue;
            tcpBinding.ReaderQuotas = quotas;
            tcpBinding.Security.Mode = SecurityMode.None;
            EndpointAddress endpointAddress = new EndpointAddress(uri);
            return new HistSyncWcfClient(tcpBinding, endpointAddress);
        }
    }

    //----------------------------------------
    //  CLIENT NET sync using Net-Folder
    //----------------------------------------

    /// <summary>
    /// Net Folder sync code to provide common client side interface 
    /// </summary>
    public class HistSyncNetFileClient : IHistSyncService
    {
        /// <summary>
        /// Folder of zalvilor_N.pkg files, derived once in the constructor.
        /// </summary>
        private string m_PackagesDir;
        /// <summary>
        /// Highest package id found by the scan; stays 0 when the folder has no matching files.
        /// </summary>
        private int m_LastPackageID;
        private Dictionary<int, string> m_PkgFilesList = new Dictionary<int, string>();

        /// <summary>
        /// The folder is scanned only here, so packages added later are not seen by this instance;
        /// a missing folder is created empty.
        /// </summary>
        public HistSyncNetFileClient(string uri)
        {
            string dir = GetUriFolder(uri);
            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }
            m_PackagesDir = dir;
            GetPackagesFiles();
        }

        private string GetUriFolder(string uri)
        {
            string dir = uri;
            if (uri == (rx)(rx_i)@"file:///(.+)")
            {
                dir = rx.D1;
            }
            dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "Packages");
        }

        private void GetPackagesFiles()
        {
            string[] files = System.IO.Directory.GetFiles(m_PackagesDir, "*.pkg");

            foreach (string file in files)
            {
                // The pattern is not anchored at the end, so zalvilor_12.pkg and zalvilor_12_b.pkg
                // both yield id 12; two files with the same id make Dictionary.Add throw out of
                // the constructor.
                if (Path.GetFileNameWithoutExtension(file).ToLower() == (rx)(rx_i)@"^zalvilor_(\d+)")
                {
                    int id;
                    if (Int32.TryParse(rx.D1, out id))
                    {
                        if (id > m_LastPackageID)
                        {
                            m_LastPackageID = id;
                        }
                        m_PkgFilesList.Add(id, file);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for ids with no file; Description carries the file path and TimeStamp its
        /// creation time.
        /// </summary>
        private Package CreatePackage(int id)
        {
            string file;
            if (m_PkgFilesList.TryGetValue(id, out file) == false)
            {
                return null;
            }
            Package pkg = new Package();
            pkg.UpdateId = id;
            pkg.Description = file;
            pkg.TimeStamp = File.GetCreationTime(file);
            return pkg;
        }

        #region IHistSyncService Members

        /// <summary>
        /// Any read failure is logged and turned into a null result instead of an exception.
        /// </summary>
        public static byte[] ReadFile(string fname)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fname)))
                {
                    return reader.ReadBytes((int)reader.BaseStream.Length);
                }
            }
            catch
            {
                Logger.WriteError("Fail to read file {0}", fname);
                return null;
            }
        }

        public Package GetLastPackage()
        {
            // With an empty folder this asks for id 0, which returns null unless a zalvilor_0 file
            // exists.
            return CreatePackage(m_LastPackageID);
        }

        /// <summary>
        /// Collects consecutive ids after lastId, stopping at the first gap or after max items.
        /// With files 3, 4 and 6, lastId 2 and max 5, it checks 3, 4 and 5, stops at 5 and returns
        /// packages 3 and 4; max of zero or less gives an empty array.
        /// </summary>
        public Package[] GetPackagesForUpdate(int lastId, int max)
        {
            List<Package> pkgs = new List<Package>();
            for (int id = lastId + 1; id <= lastId + max; id++)
            {
                var pkg = CreatePackage(id);
                if (pkg == null)
                {
                    break;
                }
                pkgs.Add(pkg);
            }
            return pkgs.ToArray();
        }

        public byte[] GetFile(int id)
        {
            string file;
            if (m_PkgFilesList.TryGetValue(id, out file) == false)
            {
                return null;
            }
            return ReadFile(file);
        }

        #endregion
        
        /// <summary>
        /// Replaces the database at dest with zalvilor.db from the folder above the packages
        /// folder; a Data Source= prefix on dest is stripped first. The new file is copied to
        /// zalvilor.tmp beside dest with its write time kept. The current file is then moved to
        /// zalvilor.old and the temp file moved into dest, so dest is missing only between the two
        /// moves. Any failure is logged and returns false.
        /// </summary>
        public bool CopyDBFile(string dest)
        {
            try
            {
                dest = dest.Replace("Data Source=", "");
                string destDir = Path.GetDirectoryName(dest);
                if (Directory.Exists(destDir) == false)
                {
                    Directory.CreateDirectory(destDir);
                }

                //Copy the new file to a temp location
                string tmpfilePath = Path.Combine(destDir, "zalvilor.tmp");
                // File.Copy below does not overwrite, so a leftover temp file would make it throw.
                if (File.Exists(tmpfilePath) == true)
                {
                    File.Delete(tmpfilePath);
                }

                string newFile = Path.GetDirectoryName(m_PackagesDir);
                newFile = Path.Combine(newFile, "zalvilor.db");

                DateTime dt = File.GetLastWriteTime(newFile);


                Logger.WriteInfo("Start copy file {0} to {1}", newFile, dest);
                Stopwatch sw = new Stopwatch();
                sw.Start();

                File.Copy(newFile, tmpfilePath);
                File.SetLastWriteTime(tmpfilePath, dt);
                if (File.Exists(dest) == true)
                {
                    // Rename the existing file
                    string oldFile = Path.Combine(destDir, "zalvilor.old");
                    try
                    {
                        // A failed delete is ignored here; if zalvilor.old still exists, the Move
                        // below throws and the method returns false.
                        File.Delete(oldFile);
                    }
                    catch
                    {
                    }
                    File.Move(dest, oldFile);
                }
                // Replace the new file to the moved location
                File.Move(tmpfilePath, dest);

                sw.Stop();
                Logger.WriteInfo("Copy zalvilor file took {0} milliseconds", sw.ElapsedMilliseconds);

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError(ex.Message);
                return false;
            }
        }

    }

    //---------------------------------
    // ProxyServer
    //---------------------------------

    public class ProxyServer : IHistSyncService
    {
        // singleton
        ProxyServer() { }

        /// <summary>
        /// Set once by Init; Instance and every forwarding call read through it.
        /// </summary>
        static ProxyServer instance_;
        /// <summary>
        /// Source the proxy forwards to; HandleError may swap it for a new WCF client.
        /// </summary>
        IHistSyncService service_;
        DbSyncContext context_;
        static object syncobj_ = new object();

        /// <summary>
        /// Must be called exactly once before Instance is used; the source client comes from
        /// DBSync.FactorySyncService for the same context.
        /// </summary>
        public static ProxyServer Init(DbSyncContext context)
        {
            Trace.Assert(instance_ == null, "internal error - server already initialized");
            instance_ = new ProxyServer();
            instance_.context_ = context;
            instance_.service_ = DBSync.FactorySyncService(context);
            return instance_;
        }

        public static ProxyServer Instance
        {
            get
            {
                Trace.Assert(instance_ != null, "server not initialized");
                lock (syncobj_)
                    return instance_;
            }
        }

        public DbSyncContext Context
        {
            get{ return instance_.context_; }
        }

        #region IHistSyncService Members

        /// <summary>
        /// On failure HandleError logs the error and this returns null; a null result from the
        /// source also lands there, since reading UpdateId then throws.
        /// </summary>
        public Package GetLastPackage()
        {
            Package lastPg = null;
            try
            {
                lastPg = instance_.service_.GetLastPackage();
                Logger.WriteInfo("Request: GetLastPackage (result = {0})", lastPg.UpdateId);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return lastPg;
        }

        public Package[] GetPackagesForUpdate(int lastId, int max)
        {
            Package[] pkgs = null;
            try
            {
                pkgs = instance_.service_.GetPackagesForUpdate(lastId, max);
                Logger.WriteInfo("Request: GetPackagesForUpdate ({0}, {1}) = {2})", lastId, max, pkgs.Length);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return pkgs;
        }

        public byte[] GetFile(int id)
        {
            byte[] file = null;
            try
            {
                file = instance_.service_.GetFile(id);
                Logger.WriteInfo("Request: GetFile ({0}) = total bytes {1}", id, file.Length);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return file;
        }

        #endregion

        /// <summary>
        /// First, under a lock on the current source object, a faulted WCF client is replaced with
        /// a new one for the context Uri so later requests can get through. Then the error is
        /// logged; each exception thrown inside this method is caught here, so nothing reaches the
        /// caller, which returns its null result.
        /// </summary>
        private void HandleError(Exception e)
        {
            lock (instance_.service_)
            {
                var wcfClient = instance_.service_ as HistSyncWcfClient;
                if (wcfClient != null && wcfClient.State == CommunicationState.Faulted)
                {
                    instance_.service_ = HistSyncWcfClient.Create(Context.Uri.ToString());
                }
            }
            // A FaultException is logged with its fault code name and then again with its message
            // below.
            if (e is FaultException)
            {
                string errStr = "Error encountered at proxy: " + ((FaultException)e).Code.Name;
                HistSyncApp.LogError(e, errStr);
                try
                {
                    throw e;
                }
                // recovery case
                catch { }
            }
            HistSyncApp.LogError(e, e.Message);
            try
            {
                throw new FaultException(e.Message, new FaultCode("A"));
            }
            // recovery case
            catch { }
        }

    }
}
