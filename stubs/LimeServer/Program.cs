// Stand-in for the Lime CRM REST API (a hosted service that can't be had here). It listens on 127.0.0.1 as the
// HTTPS proxy a client names in HTTPS_PROXY, answers CONNECT, then speaks TLS with a self-signed *.lime-crm.com
// certificate and serves the data file's company and person lists in pages.
// Usage: LimeServer <data.json> <port> <cert.pem>
using LimeServer;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

TLimeServer server = new TLimeServer(JObject.Parse(File.ReadAllText(args[0])), int.Parse(args[1]));
File.WriteAllText(args[2], server.Certificate.ExportCertificatePem());
Console.WriteLine("Lime stand-in listening on 127.0.0.1:" + server.Port);
Thread.Sleep(Timeout.Infinite);
