// Stand-in for the Lime CRM REST API: GET /<database>/api/v1/limeobject/<company|person>/?_limit=N[&_offset=M]
// behind a CONNECT proxy, one request per connection.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace LimeServer
{
    public class TLimeServer : IDisposable
    {
        private JObject mData;
        private TcpListener mListener;

        public X509Certificate2 Certificate { get; }
        public int Port { get; }
        public int Requests { get; private set; }

        // aData: {"database", "apiKey", "company": [...], "person": [...]}; aPort 0 takes a free port.
        public TLimeServer(JObject aData, int aPort)
        {
            mData = aData;
            CertificateRequest request = new CertificateRequest("CN=*.lime-crm.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("*.lime-crm.com");
            request.CertificateExtensions.Add(names.Build());
            Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            mListener = new TcpListener(IPAddress.Loopback, aPort);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            Task.Run(Serve);
        }

        public void Dispose()
        {
            mListener.Stop();
        }

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client = await mListener.AcceptTcpClientAsync();
                _ = Task.Run(() => Answer(client));
            }
        }

        private void Answer(TcpClient aClient)
        {
            using (aClient)
            using (NetworkStream network = aClient.GetStream())
            {
                // "CONNECT <name>.lime-crm.com:443 HTTP/1.1"
                String host = ReadHead(network)[0].Split(' ')[1].Split(':')[0];
                Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (SslStream ssl = new SslStream(network))
                {
                    ssl.AuthenticateAsServer(Certificate);
                    String[] head = ReadHead(ssl);
                    Requests++;
                    String apiKey = head.Where(h => h.StartsWith("x-api-key:", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(10).Trim()).FirstOrDefault();
                    String[] target = head[0].Split(' ')[1].Split('?');
                    String[] path = target[0].Split('/');
                    if (apiKey != (String)mData["apiKey"])
                    {
                        Write(ssl, Response("401 Unauthorized", "{\"error\":\"Invalid API key\"}"));
                    }
                    else if (path.Length != 7 || Uri.UnescapeDataString(path[1]) != (String)mData["database"] || path[2] + "/" + path[3] + "/" + path[4] != "api/v1/limeobject" || !(mData[path[5]] is JArray list))
                    {
                        Write(ssl, Response("404 Not Found", "{\"error\":\"Not found\"}"));
                    }
                    else
                    {
                        Write(ssl, Response("200 OK", Page(host, target[0], target.Length > 1 ? target[1] : "", list).ToString()));
                    }
                }
            }
        }

        private JObject Page(String aHost, String aPath, String aQuery, JArray aList)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(aQuery);
            int limit = int.Parse(query["_limit"]);
            int offset = int.Parse(query["_offset"] ?? "0");
            JObject links = new JObject();
            if (offset + limit < aList.Count)
            {
                links["next"] = new JObject { ["href"] = "https://" + aHost + aPath + "?_limit=" + limit + "&_offset=" + (offset + limit) };
            }
            return new JObject
            {
                ["_embedded"] = new JObject { ["limeobjects"] = new JArray(aList.Skip(offset).Take(limit)) },
                ["_links"] = links
            };
        }

        private static String Response(String aStatus, String aBody)
        {
            return "HTTP/1.1 " + aStatus + "\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(aBody)
                + "\r\nConnection: close\r\n\r\n" + aBody;
        }

        private static void Write(Stream aStream, String aText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(aText);
            aStream.Write(bytes, 0, bytes.Length);
        }

        // Reads up to the blank line byte by byte, so nothing after it (the TLS handshake) is taken.
        private static String[] ReadHead(Stream aStream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = aStream.ReadByte();
                if (b < 0)
                {
                    break;
                }
                head.Append((char)b);
            }
            return head.ToString().Split("\r\n");
        }
    }
}
