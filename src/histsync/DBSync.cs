/*
 * Brings local history databases up to date with numbered packages from a master source, or runs
 * as a proxy that serves other clients. Run chooses ProxyMain, which hosts ProxyServer over
 * net.tcp until the console receives quit, or MasterMain, which builds a client for the configured
 * source and syncs each connection in the context. For each database, SyncDb compares the server's
 * last package id with the local one. For every missing id in turn, it empties the pkg working
 * folder, makes it the current directory, downloads or copies zalvilor_{id}.pkg, unpacks it,
 * configures a SqlScriptCommand from zalvilor_{id}.xml and executes it. The first failing package
 * stops that database and is reported as a negative code.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using Aoc;
using ZalviLor;
using ACE = ZalviLor;

using C = ZalviLor.Commands;
using U = Aoc.Utils;
using System.Web.Services.Protocols;

namespace HistSync
{
    public class DBSync
    {
        public DbSyncContext Context
        {
            get
            {
                return context_;
            }
        }

        public DBSync(DbSyncContext context)
        {
            this.context_ = context;
            // Packages are kept locally only when the source is not the "Net" file share; callers
            // can change this afterwards.
            SavePackages = (context.ConnectedTo != "Net");
            
        }

        public bool SavePackages { get; set; }

        /// <summary>
        /// The value is resolved against the current directory at the moment it is read, which is
        /// why SyncDb reads it before switching into pkg; an unset or empty value gives null.
        /// </summary>
        public string PackagesDir
        {
            get
            {
                if(string.IsNullOrEmpty(m_PackagesDir))
                    return null;
                return Path.GetFullPath(m_PackagesDir);
            }
            set { m_PackagesDir = value; }
        }

        public string     PackagesSourceDir
        {
            get
            {
                if (string.IsNullOrEmpty(m_PackagesSourceDir))
                    return null;
                return Path.GetFullPath(m_PackagesSourceDir);
            }
            set { m_PackagesSourceDir = value;}
        }

        public int MaxPackagesToUpdate
        {
            get { return m_MaxPackagesToUpdate;}
            // Values below 5 are raised to 5, so setting 3 stores 5 and setting 20 stores 20; the
            // field also starts at 5.
            set { m_MaxPackagesToUpdate = Math.Max(5, value);}
        }

        public void Run()
        {
            if (Context.IsProxy)
            {
                ProxyMain();
            }
            else
            {
                MasterMain();
            }
        }

        #region private

        public void ProxyMain()
        {
            Logger.WriteInfo("run PRoxyMain");
            Uri baseAddress = new Uri("net.tcp://" + Context.ProxyUrl + "/ZalviLorProxyService.svc");
            // Hands the context to ProxyServer before the host is created and opened.
            ProxyServer.Init(context_);
            // Create the ServiceHost.
            using (ServiceHost serviceHost = 
                new ServiceHost(typeof(ProxyServer), baseAddress))
            {                
                var readerQuotas = new System.Xml.XmlDictionaryReaderQuotas();
                readerQuotas.MaxArrayLength = Int32.MaxValue;
                // Message and array limits are raised to Int32.MaxValue so large byte arrays such
                // as package files are not rejected, transport security is off, and a connection
                // that receives nothing for two minutes is dropped.
                var tcpbinding = new System.ServiceModel.NetTcpBinding()
                {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    ReaderQuotas = readerQuotas,
                    Security =
                    {
                        Mode = SecurityMode.None,
                    },
                    ReceiveTimeout = new TimeSpan(0, 2, 0),
                };
                serviceHost.AddServiceEndpoint(typeof(IHistSyncService), tcpbinding, baseAddress);
                ((ServiceDebugBehavior)serviceHost.Description.Behaviors[typeof(ServiceDebugBehavior)]).IncludeExceptionDetailInFaults = false;
                serviceHost.Open();
                Logger.WriteInfo("Listen at " + baseAddress.AbsoluteUri);

                // Blocks until a line reading quit is entered, in any case and with surrounding
                // spaces ignored; leaving the using block then disposes and closes the host.
                Console.WriteLine("enter 'quit' to exit");
                while (Console.ReadLine().Trim().ToLower() != "quit") ;
            } // automatically calls service's Dispose method
        }

        public void MasterMain()
        {
            Logger.WriteInfo("run MasterMain");
            ZalviLor.ZalviLorSQL.Init("empty");
            // Makes sure pkg exists and is empty before any package is handled.
            CleanPackageDirectory();
            serviceClient_ = FactorySyncService(Context);
            SyncAll();
        }

        public static IHistSyncService FactorySyncService(DbSyncContext context)
        {
            IHistSyncService serviceClient = null;
            // "A-online" uses the SOAP web service at the context Uri, and "Net" reads packages
            // from the Uri's local path; any other value, including null, gets a WCF client.
            switch (context.ConnectedTo)
            {
                case "A-online" :
                    serviceClient = new HistSyncWebServiceClient(context.Uri.ToString()); 
                    break;
                case "Net":
                    serviceClient = new HistSyncNetFileClient(context.Uri.LocalPath);
                    break;
                default:
                    serviceClient = HistSyncWcfClient.Create(context.Uri.ToString()); 
                    break;
            }
            return serviceClient;
        }

        void SyncAll()
        {
            Logger.WriteInfo("sync all");
            try
            {
                // The loop is inside the try, so an exception from one connection skips every
                // remaining connection.
                foreach(string conn in Context.Connections)
                {
                    Logger.WriteInfo("sync for connection: " + conn);
                    var err =  SyncDb(conn);
                    Logger.WriteInfo("SyncDb err {0}",err);
                    // In a Net update, any nonzero result, such as a gap larger than
                    // MaxPackagesToUpdate, falls back to copying the whole database file, which
                    // only the file-share client offers.
                    if(err != 0 && Context.IsFromNetUpdate)
                    {
                        Logger.WriteInfo("Net mode: SyncDb err {0}, need to copy zalvilor db file", err);
                        var hn = serviceClient_ as HistSyncNetFileClient;
                        if(hn != null)
                            hn.CopyDBFile(Context.GetConnectionString(conn));
                    }
                }
            }
            catch (SoapException ex)
            {
                HistSyncApp.LogError(ex, "Error encountered at AOC webservice");
            }
            catch (System.Net.WebException ex)
            {
                HistSyncApp.LogError(ex, "Failed to connect AOC webservice: " + Context.Uri);
            }
            catch (FaultException ex)
            {
                HistSyncApp.LogError(ex, "Error encountered at proxy: " + ex.Code.Name);                
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                HistSyncApp.LogError(ex, "Failed to connect proxy: " + Context.Uri);
                // The client is rebuilt after a connection failure, so any later SyncAll starts
                // with a new one.
                serviceClient_ = FactorySyncService(Context);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Failed to handle package file");
                throw ex;
            }
        }

        /// <summary>
        /// returns the path to local repository of downloaded packages in case the conn_str 
        /// points a local zalvilor.db.
        /// </summary>
        /// <param name="conn_str"></param>
        /// <returns>null if not a local db</returns>
        private string GetPackagesDownDir(string conn_str)
        {
            // Matches a connection string that ends in zalvilor.db and captures the folder text in
            // front of the file name.
            string data_source_pattern = @"Data Source\s*=\s*(.*)zalvilor.db\s*$"; 
            if (conn_str != (Aoc.rx)(Aoc.rx_i)data_source_pattern)
                return null;
           
            var dir = Aoc.rx.D1;  //get the first data source
            // An empty or .\ prefix, as in "Data Source=zalvilor.db", stands for the current
            // directory, giving <current directory>\Packages.
            if(dir == "" || dir == @".\")
                dir = Directory.GetCurrentDirectory();
            dir = Path.Combine(dir, "Packages");
            return Path.GetFullPath(dir);
        }

        /// <summary>
        /// remove if exists all packages older than MaxPackagesToUpdate + 1 days
        /// </summary>
        /// <param name="dir"></param>
        bool TryCleanOldPackages(string dir)
        {
            if (!SavePackages)
                return true;
            try
            {
                if (!Directory.Exists(dir))
                    return true;
                string[] ff = Directory.GetFiles(dir, "*.pkg");
                var dt = DateTime.Today;
                // With the default 5, the cutoff is midnight six days before today, and any .pkg
                // last written before it is deleted.
                dt = dt.AddDays(-1 * (MaxPackagesToUpdate + 1));
                Logger.WriteInfo("Remove old (than {1}) Packages from {0}", dir, dt.ToShortDateString());
                for (int i = 0; i < ff.Length; ++i)
                {
                    var fname = ff[i];
                    if (File.GetLastWriteTime(fname) < dt)
                    {
                        Logger.WriteInfo("Delete old package file {0}", fname);
                        File.Delete(fname);
                    }
                }
            }
            catch 
            {
                Logger.WriteInfo("Fail to clear old packages");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 on success or when nothing is new, -4 when the server has no last package, -1
        /// when a Net update lags by more than MaxPackagesToUpdate, -2 when the server sends no
        /// packages and -3 when an import fails; a package id out of sequence throws.
        /// </summary>
        int SyncDb(string name)
        {
            using (var sq = Context.GetSyncQ(name))
            {
                var sourceDir = PackagesSourceDir;
                var myDir = PackagesDir;
                if (SavePackages)
                {
                    if (myDir == null)
                    {
                        // With no configured folder, a local zalvilor.db connection keeps packages
                        // in Packages beside the database file; any other connection string keeps
                        // none.
                        myDir = GetPackagesDownDir(sq.ConnectionString);
                    }
                }
                TryCleanOldPackages(myDir);
                Logger.WriteInfo("Packages Download dir {0}", myDir == null ? "" : myDir);
                Logger.WriteInfo("quering packages...");
                var masterPkg = serviceClient_.GetLastPackage();
                if (masterPkg == null)
                {
                    return -4; //an error 
                }
                int masterId = masterPkg.UpdateId;
                int thisId = sq.GetLastPackageId();
                Logger.WriteInfo("dbsync identity '{0}': server = {1}, local = {2}", name, masterId, thisId);
                int err = 0;
                if (masterId > thisId)
                {
                    // If the server is at 12 and the local database at 9, len is 3, so at most 3
                    // packages after 9 are requested, and they must arrive as 10, 11 and 12.
                    int len = masterId - thisId;
                    if (Context.IsFromNetUpdate && len > MaxPackagesToUpdate)
                    {
                        return -1;
                    }
                    Package[] pkgs = serviceClient_.GetPackagesForUpdate(thisId, len);
                    if (pkgs.Length == 0)
                    {
                        return -2;
                    }
                    foreach (var p in pkgs)
                    {
                        // The id is read again each time because the previous import must have
                        // raised the stored id by one; any other id stops the whole sync with an
                        // exception.
                        thisId = sq.GetLastPackageId();
                        if (p.UpdateId != thisId + 1)
                        {
                            throw new Exception(String.Format("internal error - problem with local/remote packages {0}/{1}", thisId, p.UpdateId));
                        }
                        // Emptying the folder first matters because Download opens its file with
                        // FileMode.CreateNew and File.Copy does not overwrite, so a leftover file
                        // would make either throw.
                        CleanPackageDirectory();
                        var id = p.UpdateId;
                        Logger.WriteInfo("START import daily " + id + " for " + name);
                        var olddir = Environment.CurrentDirectory;
                        try
                        {
                            // From here on, the relative file names used by Download, CopyFile,
                            // Unpack and LoadXmlData all resolve inside pkg.
                            Environment.CurrentDirectory = PKG_DIR;
                            if (sourceDir == null)
                            {
                                // myDir and sourceDir were made absolute before the directory
                                // change, so they still point where they did.
                                Download(id, myDir); //since it will also copy to pack dir if present
                            }
                            else
                            {
                                CopyFile(id, sourceDir);
                            }
                            Unpack(id);
                            var sqcmd = Context.GetSqlScriptCommand(name);
                            LoadXmlData(sqcmd, Environment.CurrentDirectory, id);
                            // Validate runs after LoadXmlData has set Invoker and InputKind, and a
                            // false result from Execute becomes an exception so it is counted as a
                            // failure.
                            sqcmd.Validate();
                            if (sqcmd.Execute() == false)
                            {
                                throw new Exception("fail to update package " + id);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteError("fail update {0}", id);
                            Logger.WriteError("bad: " + ex);
                            // The error is not rethrown; -3 is kept, and the loop stops once the
                            // working folder has been cleaned.
                            err = -3;
                        }
                        finally
                        {
                            // Restoring the directory in finally keeps the relative pkg path used
                            // by CleanPackageDirectory, and by later connections, pointing at the
                            // original location.
                            Environment.CurrentDirectory = olddir;
                        }
                        CleanPackageDirectory();
                        Logger.WriteInfo("END import daily " + id + " for " + name);
                        if (err != 0)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    Logger.WriteInfo("No packages to update");
                }
                return err;
            }
        }

        private void LoadXmlData(C.SqlScriptCommand sqcmd, string dir, int pkgId)
        {
            string xml_name = string.Format("zalvilor_{0}.xml", pkgId);
            string fname = Path.Combine(dir, xml_name);
            if (File.Exists(fname) == false)
            {
                throw new Exception(string.Format("fail to find xml file {0} in directory {1}", fname, dir));
            }
            var doc = new XmlDocument();
            // A null resolver keeps the load from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(fname);
            // Takes the text of the first Invoker and InputKind elements anywhere under the root,
            // which must match enum member names exactly; a missing element or an unknown name
            // throws, and SyncDb turns that into -3.
            sqcmd.Invoker = (C.SqlInvokeKind)Enum.Parse(typeof(C.SqlInvokeKind), doc.DocumentElement.GetElementsByTagName("Invoker")[0].InnerText);
            sqcmd.InputKind = (C.SqlInputKind)Enum.Parse(typeof(C.SqlInputKind), doc.DocumentElement.GetElementsByTagName("InputKind")[0].InnerText);       
         }

        private void Execute(string name, AocSyncSql sq, C.HistCommand cmd)
        {
            // Points the shared ZalviLorSQL instance at this database, which affects every later
            // user of the instance; a failing command is only logged.
            ZalviLorSQL.Instance.ConnectionString = context_.GetConnectionString(name);
            
            try
            {
               ZalviLorSQL.Instance.ExecuteCommandWithTransaction(cmd);
            }
            catch (Exception ex)
            {
                Logger.WriteError("error executing package import: " + ex.Message);
            }
        }

        private Type GetCommandType(int id)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string package_base_name = C.PackageNameFormater.Format(id);
            doc.Load(package_base_name + ".xml");
            return typeof(C.SqlScriptCommand);
        }

        private C.HistCommand CreateCommand(int id)
        {
            foreach (var y in from x in Assembly.GetAssembly(typeof(ACE.Commands.SqlScriptCommand)).GetTypes()
                              where x == typeof(ACE.Commands.SqlScriptCommand)
                              select x)
            {
                Console.WriteLine(y);
            }
            var type = GetCommandType(id);
            string package_base_name = C.PackageNameFormater.Format(id);

            XmlSerializer serializer = new XmlSerializer(type);            
            C.HistCommand cmd = null;
            using (XmlTextReader reader = new XmlTextReader(package_base_name + ".xml"))
            {
                reader.XmlResolver = null;
                cmd = (C.HistCommand)serializer.Deserialize(reader);
                reader.Close();
            }
            return cmd;
        }

        /// <summary>
        /// download the package of id <paramref name="id"/> from server.
        /// </summary>
        /// <param name="id"></param>
        void Download(int id, string  downDir = null)
        {
            Logger.WriteInfo("Downloading package {0}", id);
            var buffer = serviceClient_.GetFile(id);
            if (buffer != null)
                Logger.WriteInfo("receive " + buffer.Length);
            string short_name = string.Format("zalvilor_{0}.pkg", id);            
            Logger.WriteInfo("save to {0}\\{1}", Environment.CurrentDirectory, short_name);
            // CreateNew throws if the file is already there, so the working folder must be emptied
            // before each package.
            using (FileStream f = new FileStream(short_name, FileMode.CreateNew, FileAccess.Write))
            {
                f.Write(buffer, 0, buffer.Length);
                f.Flush();
                f.Close();
            }
            //try copy to package dir
            if(SavePackages == false || downDir == null )
                return;
            // The package is copied to the keep folder only when SavePackages is set and a folder
            // was given, and a copy already there is never overwritten.
            if (Directory.Exists(downDir) == false)
                Directory.CreateDirectory(downDir);
            var dir_pkg_name = Path.Combine(downDir, short_name); 
            if(File.Exists(dir_pkg_name) == false)
            {
                Logger.WriteInfo("Copy package file {0} to {1} folder ...", short_name, downDir);
                File.Copy(short_name, dir_pkg_name);
            }
        }

        void CopyFile(int id, string sourceDir)
        {
            Logger.WriteInfo("copying package {0} from {1}", id, sourceDir);
            string short_name = string.Format("zalvilor_{0}.pkg", id);
           
            string full_name = Path.Combine(sourceDir, short_name);
            Logger.WriteInfo("save to {0}\\{1}", Environment.CurrentDirectory, full_name);
            // The copy goes into the current directory under the bare file name, which puts it in
            // pkg when called from SyncDb.
            File.Copy(full_name, short_name);
            
        }

        void Unpack(int id)
        {
            string package_name = string.Format("zalvilor_{0}", id);
            string input_name = package_name + ".pkg";
            Logger.WriteInfo("unpack {0}", package_name);
            ZalviLor.Zip.Decompress(input_name, null);
            // Logs every file in the current directory, the .pkg included, with its size in KB
            // rounded to two places, so 1536 bytes shows as 1.5.
            foreach(var f in Directory.GetFiles("."))
            {
                var fi = new FileInfo(f);
                Logger.WriteInfo("unpack {0}  {1} Kb  ooo", fi.Name, Math.Round(fi.Length/1024.0, 2));
            }
        }

        void CleanPackageDirectory()
        {
            string dir = PKG_DIR;
            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
                return; //empty;
            }
            // A folder that already exists is emptied but kept.
            U.Sys.EmptyDir(dir);           
        }

        /// <summary>
        /// This is a relative name, so it resolves against whatever the current directory is at the
        /// time of use.
        /// </summary>
        const string PKG_DIR = "pkg";
        DbSyncContext context_;
        IHistSyncService  serviceClient_;
        string m_PackagesDir;
        string m_PackagesSourceDir;
        private int m_MaxPackagesToUpdate = 5;

        #endregion
    }
}
