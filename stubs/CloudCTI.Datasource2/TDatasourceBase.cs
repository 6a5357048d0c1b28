// Stand-in for CloudCTI's Datasource2 host library: only what the Lime plug-in uses and the few
// public calls a host needs to drive a datasource. Written here from the plug-in's calls, not the maker's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace CloudCTI.Datasource2
{
    public enum TDatasourceFieldTypeEnum { dsftString, dsftPhone, dsftCompany, dsftEmail, dsftAddress, dsftCity, dsftCountry, dsftLinkUri }

    public enum TDatasourceStatusEnum { dsRetrievingBatch }

    public enum TDatasourceLogLevelEnum { dllInfo, dllError }

    public class TDatasourceField
    {
        public String Identifier { get; set; }
        public String FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    public abstract class TDatasourceBase
    {
        private int mIndex = 0;

        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();
        public bool Failed { get; protected set; }

        public event Action<TDatasourceLogLevelEnum, String> LogEvent;
        public event Action<TDatasourceStatusEnum, int, Int32?> ProgressInfoEvent;

        // Host side: hands the datasource its settings, then reads its fields.
        public void Open(String aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
        }

        // Host side: adds the next batch of rows to aList; false when no more remain.
        public bool GetNextBatch(int aRequestSize, List<String[]> aList)
        {
            return AddDatasourceRows(ref mIndex, aRequestSize, null, aList);
        }

        protected virtual void InitializeDatasource(String aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, Int32? aTotal, List<String[]> aList);

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, String aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aCount, Int32? aTotal)
        {
            ProgressInfoEvent?.Invoke(aStatus, aCount, aTotal);
        }

        // Sends aRequest; a failure with a status in aFailAtOnce ends at once, any other is sent again
        // after each wait (milliseconds) of aRetryWaits. aUnused: the plug-in passes false; this stand-in gives it no meaning.
        protected bool PerformHttpRequest(HttpWebRequest aRequest, HttpStatusCode[] aFailAtOnce, bool aUnused, bool aReadErrorBody, int[] aRetryWaits,
            out WebExceptionStatus aStatus, out HttpStatusCode? aStatusCode, out String aResponse)
        {
            HttpWebRequest request = aRequest;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        aStatus = WebExceptionStatus.Success;
                        aStatusCode = response.StatusCode;
                        aResponse = reader.ReadToEnd();
                        return true;
                    }
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    aStatus = e.Status;
                    aStatusCode = response?.StatusCode;
                    aResponse = null;
                    if (response != null && aReadErrorBody)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            aResponse = reader.ReadToEnd();
                        }
                    }
                    if ((aStatusCode != null && aFailAtOnce.Contains(aStatusCode.Value)) || attempt >= aRetryWaits.Length)
                    {
                        return false;
                    }
                }
                Thread.Sleep(aRetryWaits[attempt]);
                // A request can't be sent twice: a new one with the same URL, method and headers.
                HttpWebRequest retry = (HttpWebRequest)WebRequest.Create(request.RequestUri);
                retry.Method = request.Method;
                retry.Timeout = request.Timeout;
                retry.Headers = request.Headers;
                request = retry;
            }
        }
    }
}
