// Stand-in for the A-online distribution center: the SOAP 1.1 web service ZalviLorWebService.asmx
// that histsync's ZalviLorWebService client calls, answering GetLastPackage, GetPackagesForUpdate
// and GetFile from the zalvilor_N.pkg files of FOLDER/Packages, read with HistSyncNetFileClient.
// usage: aonline.exe HOST:PORT FOLDER
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace HistSync.AOnline
{
    static class Program
    {
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Ns = "http://packages.example/";

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + args[0] + "/");
            listener.Start();
            Console.WriteLine("A-online stand-in at http://{0}/ZalviLorWebService.asmx serving {1}", args[0], args[1]);
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Answer(ctx, new HistSyncNetFileClient(Path.Combine(Path.GetFullPath(args[1]), "zalvilor.db")));
                }
                catch (Exception ex)
                {
                    ctx.Response.StatusCode = 500;
                    Reply(ctx, w =>
                    {
                        w.WriteStartElement("Fault", Soap);
                        w.WriteElementString("faultcode", "soap:Server");
                        w.WriteElementString("faultstring", ex.Message);
                        w.WriteEndElement();
                    });
                }
            }
        }

        static void Answer(HttpListenerContext ctx, HistSyncNetFileClient folder)
        {
            var doc = new XmlDocument();
            doc.Load(ctx.Request.InputStream);
            var call = (XmlElement)doc.GetElementsByTagName("Body", Soap)[0].FirstChild;
            Func<string, int> arg = name => XmlConvert.ToInt32(call[name, Ns].InnerText);
            object result;
            switch (call.LocalName)
            {
                case "GetLastPackage":
                    result = folder.GetLastPackage();
                    break;
                case "GetPackagesForUpdate":
                    result = folder.GetPackagesForUpdate(arg("lastId"), arg("max"));
                    break;
                case "GetFile":
                    result = folder.GetFile(arg("id"));
                    break;
                default:
                    throw new Exception("unknown operation " + call.LocalName);
            }
            Reply(ctx, w =>
            {
                w.WriteStartElement(call.LocalName + "Response", Ns);
                if (result != null)
                    new XmlSerializer(result.GetType(), new XmlRootAttribute(call.LocalName + "Result") { Namespace = Ns }).Serialize(w, result);
                w.WriteEndElement();
            });
        }

        static void Reply(HttpListenerContext ctx, Action<XmlWriter> body)
        {
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            using (var w = XmlWriter.Create(ctx.Response.OutputStream))
            {
                w.WriteStartElement("soap", "Envelope", Soap);
                w.WriteStartElement("Body", Soap);
                body(w);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            ctx.Response.Close();
        }
    }
}
