/*
 * Imports companies and then persons from a Lime CRM REST API as nine-column phone rows for the
 * datasource base class. InitializeDatasource parses the JSON settings and normalizes the host
 * into mServer. After that, each call to AddDatasourceRows pages through the company list first
 * and the person list second, fetching each page from the "next" link of the previous response.
 * Company names are cached by id during the company pass so that person rows can fill their
 * organization column, which works because the company loop must finish before the person loop
 * starts. Paging state lives in fields, so each call resumes where the previous one stopped.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ValleTec
{
    /// <summary>
    /// Settings deserialized from the datasource JSON; InitializeDatasource rejects the settings
    /// unless all three values are non-empty.
    /// </summary>
    public class TLimeDatasourceSettings
    {
        public String ApiKey { get; set; }
        public String Database { get; set; }
        /// <summary>
        /// May be given with or without an https prefix, a trailing slash or the .lime-crm.com
        /// suffix, because ExtractServer normalizes it into mServer.
        /// </summary>
        public String Server { get; set; }
    }

    public class TDatasourceLime : TDatasourceBase
    {
        private TLimeDatasourceSettings mSettings;
        /// <summary>
        /// Bare host name built by ExtractServer, for example "example.lime-crm.com", used to build
        /// every API and pop-up URL.
        /// </summary>
        private String mServer;

        /// <summary>
        /// Maps company id to name, filled during the company pass and read during the person pass;
        /// a person whose company id is absent here gets an empty organization.
        /// </summary>
        private Dictionary<int, String> mCompanyNames = new Dictionary<int, String>();

        /// <summary>
        /// Counts company objects received, including those skipped for having no phone, so it
        /// tracks API objects, not rows.
        /// </summary>
        private int mCompaniesIndex = 0;
        /// <summary>
        /// Null until the first page is requested; afterwards it holds the href of the next page,
        /// or null or empty once paging has ended.
        /// </summary>
        private String mCompaniesNextLink = null;
        private bool mCompaniesDone = false;

        private int mPersonsIndex = 0;
        private String mPersonsNextLink = null;
        private bool mPersonsDone = false;

        /// <summary>
        /// Fills aList until it holds aRequestSize rows or both lists are exhausted, and returns
        /// true while either list still has pages. A whole page of up to 50 objects is appended at
        /// once, so the list can go past aRequestSize. aIndex receives the number of objects
        /// processed, not the number of rows.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, Int32? aTotal, List<string[]> aList)
        {
            try
            {
                // Persons are read only after companies are done, so a call may stop mid-companies
                // and the next call resumes there with mCompaniesNextLink.
                while ((aList.Count < aRequestSize) && (!mCompaniesDone))
                {
                    // Only the first page needs a built URL; later pages use the link taken from
                    // the previous response.
                    if (mCompaniesNextLink == null)
                    {
                        mCompaniesNextLink = "https://" + mServer + "/" + mSettings.Database + "/api/v1/limeobject/company/?_limit=50";
                    }
                    AddDatasourceRowsCompanies(aList);

                    FireProgressInfoEvent(TDatasourceStatusEnum.dsRetrievingBatch, mCompaniesIndex + mPersonsIndex, aTotal);
                    if (mCompaniesDone)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.dllInfo, "Lime companies query finished with " + mCompaniesIndex.ToString() + " items");
                    }
                }
            } catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.dllError, "Error querying companies: " + e.Message);
                // Marks the datasource failed and rethrows with only the message, so the caller
                // sees a plain Exception whatever the original type was.
                Failed = true;
                throw new Exception(e.Message);
            }

            try
            {
                // Reached only when companies are done or the list is still short, which keeps
                // mCompanyNames complete before any person is read.
                while ((aList.Count < aRequestSize) && (!mPersonsDone))
                {
                    if (mPersonsNextLink == null)
                    {
                        mPersonsNextLink = "https://" + mServer + "/" + mSettings.Database + "/api/v1/limeobject/person/?_limit=50";
                    }
                    AddDatasourceRowsPersons(aList);

                    FireProgressInfoEvent(TDatasourceStatusEnum.dsRetrievingBatch, mCompaniesIndex + mPersonsIndex, aTotal);
                    if (mPersonsDone)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.dllInfo, "Lime persons query finished with " + mPersonsIndex.ToString() + " items");
                    }
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.dllError, "Error querying persons: " + e.Message);
                Failed = true;
                throw new Exception(e.Message);
            }

            aIndex = mCompaniesIndex + mPersonsIndex;
            // Example: companies done and persons not yet done gives true, so the base calls
            // again.
            return (!mCompaniesDone || !mPersonsDone);
        }

        /// <summary>
        /// Fetches one company page from mCompaniesNextLink, adds a row for each company that has a
        /// phone, and advances the link or sets mCompaniesDone.
        /// </summary>
        protected void AddDatasourceRowsCompanies(List<string[]> aList)
        {
            // Create and initialize HTTP request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mCompaniesNextLink);
            // The API key travels in the x-api-key header on every page request.
            request.Headers["x-api-key"] = mSettings.ApiKey;

            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Method = "GET";
            request.Timeout = 60000; //Milliseconds

            WebExceptionStatus status = WebExceptionStatus.Pending;
            HttpStatusCode? statusCode = default(HttpStatusCode?);
            String response = null;

            // On success, response holds the body; otherwise the branch at the end uses statusCode
            // when it is set and status when it is not to build the error text.
            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, true, new int[] { 100, 10000 }, out status, out statusCode, out response))
            {
                if (!String.IsNullOrEmpty(response))
                {
                    JObject jResponse = JObject.Parse(response);

                    // A body without _embedded makes jEmbedded null, so the next index throws, and
                    // AddDatasourceRows logs and rethrows the error.
                    JObject jEmbedded = (JObject)jResponse["_embedded"];
                    JArray companies = (JArray)jEmbedded["limeobjects"];

                    int count = 0;
                    foreach (JToken company in companies)
                    {
                        JObject jCompany = (JObject)company;
                        count++;

                        String phone = (String)jCompany["phone"];
                        // A missing or non-numeric _id throws here and aborts the whole import.
                        int id = (int)jCompany["_id"];
                        String name = (String)jCompany["name"];
                        // Names are cached even for companies without a phone, because persons may
                        // still reference them.
                        mCompanyNames[id] = name;
                        if (!String.IsNullOrEmpty(phone))
                        {
                            String Address = (String)jCompany["visitingaddress1"];
                            String City = (String)jCompany["visitingcity"];
                            String Country = (String)jCompany["country"];
                            String PopUpUri = "https://" + mServer + "/client/object/company/" + id.ToString();
                            String PopUpLimeLink = "limecrm:company." + mSettings.Database + "." + mServer + "?" + id.ToString();

                            // Column order must match CreateDatasourceFields; company rows leave
                            // Organization and Email empty.
                            List<String> datasourceRow = new List<string>
                            {
                                phone,
                                name ?? "",
                                "",
                                "",
                                Address ?? "",
                                City ?? "",
                                Country ?? "",
                                PopUpUri ?? "",
                                PopUpLimeLink ?? ""
                            };
                            // Every element is non-null here, because phone was checked and the
                            // rest use the null-coalescing operator, so Trim cannot throw.
                            aList.Add(datasourceRow.Select(d => d.Trim()).ToArray());
                        }
                    }

                    // Adds all objects on the page, not only the ones that produced rows.
                    mCompaniesIndex += count;

                    //Get next link
                    try
                    {
                        JObject jLinks = (JObject)jResponse["_links"];
                        JObject jNext = (JObject)jLinks["next"];
                        // A missing next link ends paging; a next object with an empty href also
                        // ends it but leaves the empty string in mCompaniesNextLink.
                        if (jNext != null)
                        {
                            mCompaniesNextLink = (String)jNext["href"];
                            if (String.IsNullOrEmpty(mCompaniesNextLink))
                            {
                                mCompaniesDone = true;
                            }
                        } else
                        {
                            mCompaniesNextLink = null;
                            mCompaniesDone = true;
                        }
                    } catch
                    {
                        mCompaniesNextLink = null;
                        mCompaniesDone = true;
                    }
                }
                else
                {
                    // An empty body is an error, not the end of the list; an empty page still
                    // arrives as JSON.
                    throw new Exception("Empty response");
                }
            }
            else
            {
                if (statusCode != null)
                {
                    throw new Exception("HTTP protocol error " + statusCode.ToString() + ". " + response);
                }
                else
                {
                    throw new Exception("HTTP " + status.ToString() + " error");
                }
            }
        }

        /// <summary>
        /// Works like AddDatasourceRowsCompanies for persons, but a person can yield up to two
        /// rows, one per distinct phone number, and its organization comes from mCompanyNames.
        /// </summary>
        protected void AddDatasourceRowsPersons(List<string[]> aList)
        {
            // Create and initialize HTTP request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mPersonsNextLink);
            request.Headers["x-api-key"] = mSettings.ApiKey;

            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Method = "GET";
            request.Timeout = 60000; //Milliseconds

            WebExceptionStatus status = WebExceptionStatus.Pending;
            HttpStatusCode? statusCode = default(HttpStatusCode?);
            String response = null;

            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, true, new int[] { 100, 10000 }, out status, out statusCode, out response))
            {
                if (!String.IsNullOrEmpty(response))
                {
                    JObject jResponse = JObject.Parse(response);

                    JObject jEmbedded = (JObject)jResponse["_embedded"];
                    JArray persons = (JArray)jEmbedded["limeobjects"];

                    int count = 0;
                    foreach (JToken person in persons)
                    {
                        JObject jPerson = (JObject)person;
                        count++;

                        // The set removes duplicate numbers: phone "123" with mobile "123" yields
                        // one row, and phone null with mobile "456" yields the set {null, "456"},
                        // where the null entry is skipped below.
                        HashSet<String> phones = new HashSet<string>();
                        phones.Add((String)jPerson["phone"]);
                        phones.Add((String)jPerson["mobilephone"]);

                        int id = (int)jPerson["_id"];
                        String name = (String)jPerson["name"];
                        String email = (String)jPerson["email"];
                        String PopUpUri = "https://" + mServer + "/client/object/person/" + id.ToString();
                        String PopUpLimeLink = "limecrm:person." + mSettings.Database + "." + mServer + "?" + id.ToString();

                        String organization;
                        try
                        {
                            // A null or missing company value fails the int cast, and an id not
                            // found in mCompanyNames throws KeyNotFoundException; both leave
                            // organization empty.
                            int company = (int)jPerson["company"];
                            organization = mCompanyNames[company];
                        } catch
                        {
                            organization = "";
                        }

                        // HashSet enumeration order is not guaranteed, so the order of a person's
                        // phone and mobile rows is not fixed.
                        foreach (String phone in phones)
                        {
                            if (!String.IsNullOrEmpty(phone))
                            {
                                // Person rows fill Organization and Email and leave Address, City
                                // and Country empty.
                                List<String> datasourceRow = new List<string>
                                {
                                    phone,
                                    name ?? "",
                                    organization ?? "",
                                    email ?? "",
                                    "",
                                    "",
                                    "",
                                    PopUpUri ?? "",
                                    PopUpLimeLink ?? ""
                                };
                                aList.Add(datasourceRow.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }

                    // Counts persons, not the rows they produced.
                    mPersonsIndex += count;

                    //Get next link
                    try
                    {
                        JObject jLinks = (JObject)jResponse["_links"];
                        JObject jNext = (JObject)jLinks["next"];
                        if (jNext != null)
                        {
                            mPersonsNextLink = (String)jNext["href"];
                            if (String.IsNullOrEmpty(mPersonsNextLink))
                            {
                                mPersonsDone = true;
                            }
                        }
                        else
                        {
                            mPersonsNextLink = null;
                            mPersonsDone = true;
                        }
                    }
                    catch
                    {
                        mPersonsNextLink = null;
                        mPersonsDone = true;
                    }
                }
                else
                {
                    throw new Exception("Empty response");
                }
            }
            else
            {
                if (statusCode != null)
                {
                    throw new Exception("HTTP protocol error " + statusCode.ToString() + ". " + response);
                }
                else
                {
                    throw new Exception("HTTP " + status.ToString() + " error");
                }
            }
        }

        /// <summary>
        /// Declares the nine columns; their order fixes the position of each value in the string
        /// arrays built by the two page readers.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.dsftPhone, Disabled = false } );
            AddDatasourceField(new TDatasourceField { Identifier = "Name", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.dsftString, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.dsftCompany, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.dsftEmail, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.dsftAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.dsftCity, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.dsftCountry, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.dsftLinkUri, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpLimeLink", FieldLabel = "PopUpLimeLink", FieldType = TDatasourceFieldTypeEnum.dsftString, Disabled = false });
        }

        protected void ExtractServer()
        {
            mServer = mSettings.Server;

            if (mServer.StartsWith("https://"))
            {
                mServer = mServer.Remove(0, 8);
            } else if (mServer.StartsWith("https:"))
            {
                mServer = mServer.Remove(0, 6);
            }

            // Only one trailing slash is removed.
            if (mServer.EndsWith("/"))
            {
                mServer = mServer.Remove(mServer.Length - 1);
            }

            if (!mServer.EndsWith(".lime-crm.com"))
            {
                mServer = mServer + ".lime-crm.com";
            }
        }

        /// <summary>
        /// Must run before AddDatasourceRows, because it sets mSettings and mServer, which every
        /// URL depends on; a missing value throws here instead of during paging.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            mSettings = JsonConvert.DeserializeObject<TLimeDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid Lime settings.");
            }

            if (String.IsNullOrEmpty(mSettings.ApiKey))
            {
                throw new Exception("No API key found");
            }

            if (String.IsNullOrEmpty(mSettings.Server))
            {
                throw new Exception("No server found");
            }

            if (String.IsNullOrEmpty(mSettings.Database))
            {
                throw new Exception("No database found");
            }

            // Spaces are encoded because both values are pasted directly into request URLs and
            // pop-up links; Server is encoded before ExtractServer reads it.
            mSettings.Database = mSettings.Database.Replace(" ", "%20");
            mSettings.Server = mSettings.Server.Replace(" ", "%20");

            ExtractServer();
        }
    }
}
