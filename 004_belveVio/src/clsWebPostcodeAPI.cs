using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;

namespace belveVio
{
    // clsWebPostcodeAPI: This Class implements an interface to the Allies Computing MilaTor
    // (refer to http://ws.postcoder.co.uk/) 
    public class clsWebPostcodeAPI : IDisposable
    {
        /// <summary>
        /// Every request depends on these settings, which are kept between calls, so one instance
        /// can run several searches. Each method checks only the key and the search term before it
        /// calls the service.
        /// </summary>
        string sWebAPIAccountKey = "";
        string sSearchTerm = "";
        bool bSearchPostcodeOnly = true;
        string sCreateXMLFilesLocation = "";
        string sCustomerIdentifier = "";
        int iMaxNumOfAddressesToReturn;
        // The service's base address; the caller's appSettings key PostcoderBaseURL replaces it.
        string sBaseURL = ConfigurationManager.AppSettings["PostcoderBaseURL"] ?? "https://ws.postcoder.com/pcw/";

        static clsWebPostcodeAPI()
        {
            // The |= operator adds TLS 1.2 to the protocols already enabled for the whole process
            // instead of replacing them. It runs once, before the first instance is created.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public void SetWebAPIAccountKey(string APIKey)
        {
            sWebAPIAccountKey = APIKey;
        }

        public void SetCustomerIdentifier(string CustomerIdentifier)
        {
            sCustomerIdentifier = CustomerIdentifier;
        }

        public void SetMaxNumOfAddressesToReturn(int MaxNumOfAddressesToReturn)
        {
            iMaxNumOfAddressesToReturn = MaxNumOfAddressesToReturn;
        }

        public void SetSearchTerm(string SearchTerm)
        {
            sSearchTerm = SearchTerm;
        }

        public void SetSeachPostcodeOnly(bool SearchPostcodeOnly)
        {
            bSearchPostcodeOnly = SearchPostcodeOnly;
        }

        /// <summary>
        /// The folder must end with a backslash, because the file name is joined to it with plain
        /// concatenation. An empty value turns off saving the XML file. A null value throws on
        /// .Length.
        /// </summary>
        public void SetCreateXMLFilesLocation(string CreateXMLFilesLocation)
        {
            if (CreateXMLFilesLocation.Length > 0)
            {
                if (CreateXMLFilesLocation.Substring(CreateXMLFilesLocation.Length - 1) == "\\")
                {
                    sCreateXMLFilesLocation = CreateXMLFilesLocation;
                }
                else
                {
                    sCreateXMLFilesLocation = CreateXMLFilesLocation + "\\";
                }
            }
            else
            {
                sCreateXMLFilesLocation = "";
            }
        }

        /// <summary>
        /// Calls the Allies Computing Validate Postcode Web API Function
        /// -------------------------------------------------------------
        /// The validate postcode service allows you to check that a UK postcode exists. 
        /// The Validate Postcode Web API Function Method is validatepostcode.
        /// </summary>
        /// <returns>
        /// In Success:
        ///             Returns the response of the service (requested in json format).
        /// In Failure: Returns a string that starts with "Err:" 
        /// </returns>
        public string IsPostcodeValid()
        {
            if (sWebAPIAccountKey.Trim() == string.Empty)
            {
                return "Err:The customer's API Key has not been specified.";
            }
            else if (sSearchTerm.Trim() == string.Empty)
            {
                return "Err:The Search Term has not been specified.";
            }
            else
            {
                try
                {
                    const string sMethodName = "validatepostcode";
                    // The search term is escaped because it goes into the path. A postcode with a
                    // space, such as "SW1W 1AA", would otherwise make the URL invalid. The key is
                    // inserted as given.
                    HttpWebRequest oReq = (HttpWebRequest)WebRequest.Create(string.Format(sBaseURL + "{0}/codepoint/{1}/{2}", sWebAPIAccountKey, sMethodName, Uri.EscapeDataString(sSearchTerm)));
                    oReq.Method = "GET";
                    oReq.Accept = "application/json"; // Request Output in json Format
                    using (HttpWebResponse oResp = (HttpWebResponse)oReq.GetResponse())
                    {
                        StreamReader oSReader = new StreamReader(oResp.GetResponseStream());
                        string sOutput = oSReader.ReadToEnd();
                        oResp.Close();
                        return sOutput;
                    }
                }
                catch (WebException oWE)
                {
                    using (WebResponse oResponse = oWE.Response)
                    {
                        // oWE.Response is null when no HTTP response arrived, for example on a DNS
                        // or connection failure, so there is no status to report.
                        if (oResponse == null)
                            return "Err:" + oWE.ToString();
                        HttpStatusCode sCode = ((HttpWebResponse)oResponse).StatusCode;
                        switch (sCode)
                        {
                            case HttpStatusCode.Forbidden:
                                return "Err:403 - Account Level Error. (e.g. Incorrect API Key or No credit remaining)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.NotFound:
                                return "Err:404 - Request URL was incorrect or malformed. (e.g. Incorrect method name used)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.InternalServerError:
                                return "Err:500 - Allies Server level error." + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            default:
                                return "Err:" + oWE.ToString();
                        }
                    }
                }
                catch (Exception oE)
                {
                    return "Err:" + oE.ToString();
                }
            }
        }

        /// <summary>
        /// Calls the Allies Computing Account Status Web API Function
        /// ----------------------------------------------------------
        /// The status service returns the status of your account. The method name is status.
        /// </summary>
        /// <returns>
        /// In Success:
        ///             Returns an xml document in the following format:
        ///                 <?xml version="1.0"?>
        ///                 <status>
        ///                     <account>XXXXX-XXXXX-XXXXX-XXXXX</account>
        ///                     <name>Example Account</name>
        ///                     <balance>19990</balance>
        ///                     <expires>2014-07-31 00:00</expires>
        ///                 </status>
        /// In Failure: Returns a string that starts with "Err:" 
        /// </returns>
        public string GetAccountStatus()
        {
            if (sWebAPIAccountKey.Trim() == string.Empty)
            {
                return "Err:The customer's API Key has not been specified."; ;
            }
            else
            {
                try
                {
                    const string sMethodName = "status";
                    HttpWebRequest oReq = (HttpWebRequest)WebRequest.Create(string.Format(sBaseURL + "{0}/{1}", sWebAPIAccountKey, sMethodName));
                    oReq.Method = "GET";
                    oReq.Accept = "application/xml"; // Request Output in xml Format

                    using (HttpWebResponse oResp = (HttpWebResponse)oReq.GetResponse())
                    {
                        StreamReader oSReader = new StreamReader(oResp.GetResponseStream());
                        string sOutput = oSReader.ReadToEnd();
                        oResp.Close();
                        return sOutput;
                    }
                }
                catch (WebException oWE)
                {
                    using (WebResponse oResponse = oWE.Response)
                    {
                        if (oResponse == null)
                            return "Err:" + oWE.ToString();
                        HttpStatusCode sCode = ((HttpWebResponse)oResponse).StatusCode;
                        switch (sCode)
                        {
                            case HttpStatusCode.Forbidden:
                                return "Err:403 - Account Level Error. (e.g. Incorrect API Key or No credit remaining)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.NotFound:
                                return "Err:404 - Request URL was incorrect or malformed. (e.g. Incorrect method name used)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.InternalServerError:
                                return "Err:500 - Allies Server level error." + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            default:
                                return "Err:" + oWE.ToString();
                        }
                    }
                }
                catch (Exception oE)
                {
                    return "Err:" + oE.ToString();
                }
            }
        }

        /// <summary>
        /// Calls the Allies Computing UK Address Lookup Web API Function
        /// -------------------------------------------------------------
        /// This service allows the lookup of all address data associated with a UK postcode.
        /// The method name is address, the country is UK and the output is xml.
        /// </summary>
        /// <returns>
        /// In Success:
        ///             Returns an xml document in the following format:
        ///                 <?xml version="1.0" encoding="utf-8"?>
        ///                 <PostcodeSearch>
        ///                     <Addresses>
        ///                         <Address>
        ///                             <organisation>Buckingham Palace</organisation>
        ///                             <line1>St James's Park</line1>
        ///                             <town>London</town>
        ///                             <county>Greater London</county>
        ///                             <postcode>SW1W 1AA</postcode>
        ///                         </Address>
        ///                     </Addresses>
        ///                 </PostcodeSearch>
        /// In Failure: Returns a string that starts with "Err:" or
        ///             Some Addresses are retrieved, but the search results exceed the Max number
        ///             of addresses that is set to be retrieved returns a string that starts
        ///             with "Err:"
        /// </returns>
        public string GetUKAddresses()
        {
            if (sWebAPIAccountKey.Trim() == string.Empty)
            {
                return "Err:The customer's API Key has not been specified."; ;
            }
            else if (sSearchTerm.Trim() == string.Empty)
            {
                return "Err:The Search Term has not been specified."; ;
            }
            else
            {
                try
                {

                    const string sMethodName = "address";
                    int iPageNum = 0;
                    // Page numbering starts at 0, and this first request is page 0.
                    string sPageNum = "?page=" + iPageNum;
                    string sAddressOptions = "";
                    if (bSearchPostcodeOnly)
                    {
                        sAddressOptions = "&postcodeonly=true";
                    }

                    sAddressOptions = sAddressOptions + "&lines=4";
                    // The identifier is appended without escaping, so characters such as & or # in
                    // it would change the query string.
                    sAddressOptions = sAddressOptions + "&identifier=" + sCustomerIdentifier;

                    // Construct web request string
                    string sWebRequest = string.Format(sBaseURL + "{0}/{1}/UK/{2}{3}{4}",
                                                    sWebAPIAccountKey,
                                                    sMethodName,
                                                    Uri.EscapeDataString(sSearchTerm),
                                                    sPageNum,
                                                    sAddressOptions
                                                    );

                    string sAddresses = "";

                    // Any results that do not fit on the first page are fetched with further
                    // webrequests, and those additional addresses are appended to the xml.
                    // This loop is executed until no more addresses are returned.
                    //
                    // The following two variables are inputs into the service:
                    //      page -  i.e. The page of Addresses the search service will return.
                    //      lines - The number of horizontal lines this lookup will return.
                    //
                    // First call to Allies's Web API
                    HttpWebRequest oReq = (HttpWebRequest)WebRequest.Create(sWebRequest);
                    oReq.Method = "GET";
                    oReq.Accept = "application/xml"; // Request Output in xml Format
                    using (HttpWebResponse oResp = (HttpWebResponse)oReq.GetResponse())
                    {
                        StreamReader oSReader = new StreamReader(oResp.GetResponseStream());
                        sAddresses = oSReader.ReadToEnd();
                        oResp.Close();
                    }

                    // Check if more addresses exist
                    if (sAddresses.Contains("<morevalues>"))
                    {
                        // We check what the total number of results are. 
                        // If it exceeds the Max number of addresses to return, this function returns with an error.
                        // (This results in a saving of web requests to the Api Service and so helps to manage cost).
                        if (sAddresses.Contains("</totalresults>"))
                        {
                            string sNum = ExtractStringBetweenTags(sAddresses, "totalresults");
                            // An empty string means the tags were not found in order or the slice
                            // failed, and in that case the limit check is skipped.
                            if (sNum != "")
                            {
                                // int.Parse throws on text that is not a whole number. That
                                // exception is caught by the general handler below and returned as
                                // an "Err:" string.
                                int iTotalResults = int.Parse(sNum);
                                // The limit is checked before any further page is fetched, so an
                                // oversized result costs a single request.
                                // iMaxNumOfAddressesToReturn defaults to 0 when never set, so any
                                // multi-page search is then refused. Results that fit on the first
                                // page, with no <morevalues>, are never checked against the limit.
                                if (iTotalResults > iMaxNumOfAddressesToReturn)
                                {
                                    return "Err:The number of Address Search Results to return exceeds the Limit that is currently set." + Environment.NewLine + Environment.NewLine +
                                            "Limit currently set to: " + iMaxNumOfAddressesToReturn + Environment.NewLine +
                                            "Address Search Results: " + iTotalResults;
                                }
                            }
                        }

                        // If we've reached this point the search results do not exceed 
                        // the Max number of Addresses that can be returned
                        do
                        {
                            string sNextPage = "";
                            iPageNum++;
                            sPageNum = "?page=" + iPageNum;

                            // Call the Allies's Web API to get additional (next) pages
                            HttpWebRequest oReq2 = (HttpWebRequest)WebRequest.Create(string.Format(sBaseURL + "{0}/{1}/UK/{2}{3}{4}",
                                                                                        sWebAPIAccountKey,
                                                                                        sMethodName,
                                                                                        Uri.EscapeDataString(sSearchTerm),
                                                                                        sPageNum,
                                                                                        sAddressOptions
                                                                                        ));
                            oReq2.Method = "GET";
                            oReq2.Accept = "application/xml"; // Request Output in xml Format
                            using (HttpWebResponse oResp2 = (HttpWebResponse)oReq2.GetResponse())
                            {
                                if (oResp2.StatusCode != HttpStatusCode.OK)
                                {
                                    // GetResponse throws a WebException for error statuses, so
                                    // this check only catches non-200 success codes. It drops the
                                    // pages already gathered and returns an error.
                                    return string.Format("Err:HTTP error code in Next Response: {0}", oResp2.StatusCode);
                                }
                                StreamReader oSReader2 = new StreamReader(oResp2.GetResponseStream());
                                sNextPage = oSReader2.ReadToEnd();
                                oResp2.Close();

                                // Extract the Addresses from this Next response
                                int iNextPageAddressesStart = sNextPage.IndexOf("<Address>");
                                if (iNextPageAddressesStart != -1)
                                {
                                    // Cut the main string at its </Addresses>, as the Next Response brings
                                    // the closing tags again
                                    sAddresses = sAddresses.Substring(0, sAddresses.IndexOf("</Addresses>"));
                                    // Add the Addresses from the Next Response
                                    sAddresses = sAddresses + sNextPage.Substring(iNextPageAddressesStart);
                                }
                            }

                            if (!(sNextPage.Contains("<morevalues>")))
                            {
                                iPageNum = 0;
                            }

                        } while (iPageNum != 0);
                    }

                    // The file is written only after every page has been merged, and LoadXml
                    // rejects text that is not well formed. A failure to load or save is returned
                    // as "Err:" through the catch below, even though the addresses were fetched.
                    if (sCreateXMLFilesLocation.Length > 0)
                    {
                        XmlDocument Doc = new XmlDocument();
                        // Setting the resolver to null stops LoadXml from fetching any external
                        // DTDs or entities referenced by the response.
                        Doc.XmlResolver = null;
                        Doc.LoadXml(sAddresses);
                        // The same fixed file name is overwritten on every lookup.
                        Doc.Save(sCreateXMLFilesLocation + "@tmpAddresses.xml");
                    }

                    return sAddresses;
                }
                catch (WebException oWE)
                {
                    using (WebResponse oResponse = oWE.Response)
                    {
                        if (oResponse == null)
                            return "Err:" + oWE.ToString();
                        HttpStatusCode sCode = ((HttpWebResponse)oResponse).StatusCode;
                        switch (sCode)
                        {
                            case HttpStatusCode.Forbidden:
                                return "Err:403 - Account Level Error. (e.g. Incorrect API Key or No credit remaining)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.NotFound:
                                return "Err:404 - Request URL was incorrect or malformed. (e.g. Incorrect method name used)" + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            case HttpStatusCode.InternalServerError:
                                return "Err:500 - Allies Server level error." + Environment.NewLine + Environment.NewLine + oWE.ToString();
                            default:
                                return "Err:" + oWE.ToString();
                        }
                    }
                }
                catch (Exception oE)
                {
                    return "Err:" + oE.ToString();
                }
            }
        }

        private string ExtractStringBetweenTags(string s, string tag)
        {
            try
            {
                string sOpenTag = "<" + tag + ">";
                // When the open tag is missing, IndexOf returns -1, so iStart becomes the tag
                // length minus 1 rather than a failure. The search for the closing tag then starts
                // from there, and a missing tag or a negative length makes Substring throw, which
                // yields "". For example, "<totalresults>42</totalresults>" gives iStart 14 and
                // iEnd 16, which returns "42".
                int iStart = s.IndexOf(sOpenTag) + sOpenTag.Length;
                int iEnd = s.IndexOf("</" + tag + ">", iStart);

                string sResult = s.Substring(iStart, iEnd - iStart);
                return sResult;
            }
            catch (Exception)
            {
                return "";
            }

        }

        #region Dispose_Objects
        private bool disposed = false;

        /// <summary>
        /// No resources are held, so disposing only records a flag, and the object can still be
        /// used afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion

    }
}
