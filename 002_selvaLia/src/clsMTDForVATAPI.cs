/*
 * Wraps HMRC's OAuth 2.0 and VAT REST endpoints for a Windows desktop accounts program, and builds
 * the Gov-Client and Gov-Vendor headers that go with each VAT call. The caller first chooses
 * sandbox or live with SetIsTestMode, then a credential set with SetIsSNiP, and passes user,
 * window, version and serial values through the Provide methods. It then opens the browser for an
 * authorisation code and trades that code for tokens. Each VAT method sends one HttpWebRequest
 * with a bearer token. On success it returns the raw JSON body, and on a caught failure it returns
 * text beginning with "Err:". The header builders append to logTxMHeadersText, which each
 * header-sending method restarts and then writes to a per-call log file. They count their trapped
 * exceptions in iNumHeaderErrs.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Security.Cryptography;

using System.Security.Principal;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selvaLia
{
    /// <summary>
    /// Holds one session's mode, credentials and caller-supplied header values in instance fields,
    /// so the Set and Provide methods must run before the request methods read them. Nothing here
    /// locks. Two requests in flight on one instance would share logTxMHeadersText and
    /// iNumHeaderErrs, and each would overwrite the other's header log text.
    /// </summary>
    public class clsMTDForVATAPI : IDisposable 
	{
        /// <summary>
        /// Index values passed to GDI's GetDeviceCaps by GetScaleFactor. Each member name is the
        /// GDI capability of the same name, read from the desktop device context.
        /// </summary>
        public enum DeviceCap
        {
            /// <summary>
            /// Height of the desktop as the process sees it, in pixels. When the display is scaled
            /// this can be smaller than DESKTOPVERTRES.
            /// </summary>
            VERTRES = 10,
            /// <summary>
            /// Real height of the desktop in pixels. GetScaleFactor divides it by VERTRES to
            /// estimate the scale.
            /// </summary>
            DESKTOPVERTRES = 117,
            /// <summary>
            /// Pixels per logical inch along the screen height. GetScaleFactor divides it by 96 to
            /// get a second scale estimate.
            /// </summary>
            LOGPIXELSY = 90
        }

        /// <summary>
        /// Native GDI call that returns the integer capability named by nIndex for the device
        /// context hdc. GetScaleFactor supplies the context from Graphics.GetHdc and releases it
        /// afterwards.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        //You MUST execute this single line from your accounts software before trying to retrieve the Fraud Prevention Headers because we cannot automatically retrieve it via C# for some reason...so you must set it via the .NET interface instead (from your VB.NET test code).
        string sAccountsLoggedInUsername = "";                      //USER INPUT FROM ACCTG SW ===> loginUsername.Text
        /// <summary>
        /// An empty string in any of these fields means "not provided".
        /// GetWindowsUsernameAndDomain, GetWindowSize, GetVendorVersion and GetLicenseID each test
        /// for "" and then leave their part out, so a value that was never set gives a shorter or
        /// empty header rather than an error.
        /// </summary>
        string sAccountsFormWindowWidth = "";                       //USER INPUT FROM ACCTG SW ===> Me.Width
        string sAccountsFormWindowHeight = "";                      //USER INPUT FROM ACCTG SW ===> Me.Height
        string sAccountsVersionNumber = "";                         //USER INPUT FROM ACCTG SW ===> appVersion
        string sAccountsSerialNumber = "";                          //USER INPUT FROM ACCTG SW ===> txtSerialNum
        //-----------------------------------------------------------------------------------------------------------------------------------//

        private bool bIsTestMode = false;
        /// <summary>
        /// Chooses which credential constants SetIsSNiP copies in, and which labels
        /// GetVendorVersion, GetVendorProductName and GetLicenseID write. It changes only through
        /// SetIsSNiP, so a call to TestInteropLinkToDllOk shows whether the host has made that call
        /// yet.
        /// </summary>
        private bool bIsSNiP = false;

        /// <summary>
        /// Count of exceptions trapped by the header builders and by CreateTxMLogFile; each of
        /// their catch blocks adds one. Only FraudPreventionHeaders_ValidateWithNewTestAPI sets it
        /// back to zero. After several VAT calls without that method, it therefore holds the
        /// running total for all of them.
        /// </summary>
        public int iNumHeaderErrs = 0;

        //---------------------------------------------------------------
        //Here are the free TEST SANDBOX details you need...
        private const string CFWApplicationID_TestSandbox = "YOUR_CFW_SANDBOX_APPLICATION_ID";
        /// <summary>
        /// Four credential sets follow, one for each pair of product flag (bIsSNiP) and environment
        /// (bIsTestMode). SetIsSNiP copies the server token, client ID and client secret of the
        /// matching set into the instance fields.
        /// </summary>
        private const string CFWServerToken_TestSandbox = "YOUR_CFW_SANDBOX_SERVER_TOKEN";
        private const string CFWClientID_TestSandbox = "YOUR_CFW_SANDBOX_CLIENT_ID";
        private const string CFWClientSecret_TestSandbox = "YOUR_CFW_SANDBOX_CLIENT_SECRET";
        //---------------------------------------------------------------

        //---------------------------------------------------------------
        //Here are the production LIVE details that you need to change yourself once you've been invited as an official production-test-app HMRC vendor...
        //Here you are...
        private const string CFWApplicationID_LiveProduction = "YOUR_CFW_LIVE_APPLICATION_ID";
        /// <summary>
        /// Live values for the same product. SetIsSNiP(false) picks them when bIsTestMode is false
        /// at the moment it runs.
        /// </summary>
        private const string CFWServerToken_LiveProduction = "YOUR_CFW_LIVE_SERVER_TOKEN";
        private const string CFWClientID_LiveProduction = "YOUR_CFW_LIVE_CLIENT_ID";
        private const string CFWClientSecret_LiveProduction = "YOUR_CFW_LIVE_CLIENT_SECRET";
        //---------------------------------------------------------------

        //---------------------------------------------------------------
        //Here are the free TEST SANDBOX details you need...
        private const string SFWApplicationID_TestSandbox = "YOUR_SFW_SANDBOX_APPLICATION_ID";
        /// <summary>
        /// Set that SetIsSNiP(true) picks while bIsTestMode is true.
        /// </summary>
        private const string SFWServerToken_TestSandbox = "YOUR_SFW_SANDBOX_SERVER_TOKEN";
        private const string SFWClientID_TestSandbox = "YOUR_SFW_SANDBOX_CLIENT_ID";
        private const string SFWClientSecret_TestSandbox = "YOUR_SFW_SANDBOX_CLIENT_SECRET";
        //---------------------------------------------------------------

        //---------------------------------------------------------------
        //Here are the production LIVE details that you need to change yourself once you've been invited as an official production-test-app HMRC vendor...
        //Here you are...
        private const string SFWApplicationID_LiveProduction = "YOUR_SFW_LIVE_APPLICATION_ID";
        /// <summary>
        /// Set that SetIsSNiP(true) picks while bIsTestMode is false.
        /// </summary>
        private const string SFWServerToken_LiveProduction = "YOUR_SFW_LIVE_SERVER_TOKEN";
        private const string SFWClientID_LiveProduction = "YOUR_SFW_LIVE_CLIENT_ID";
        private const string SFWClientSecret_LiveProduction = "YOUR_SFW_LIVE_CLIENT_SECRET";
        //---------------------------------------------------------------

        private const string RedirectUri = "urn:ietf:wg:oauth:2.0:oob";

        /// <summary>
        /// Each endpoint path is appended straight after this text, so both base addresses end with
        /// "/". An appSettings override read in SetIsTestMode needs the same trailing slash, or
        /// paths such as "oauth/token" would run straight on from the host name.
        /// </summary>
        private const string SandboxBaseURL = "https://test-api.service.hmrc.gov.uk/";
        private const string ProductionBaseURL = "https://api.service.hmrc.gov.uk/";

        //---------------------------------------------------------------
        private bool disposed = false;

        /// <summary>
        /// Prefix of the per-request header logs. CreateTxMLogFile writes them beside the
        /// executable as TxM32-obligations.log, TxM32-submit.log and so on, one file per method,
        /// replaced on every call.
        /// </summary>
        private const string logTxMFilename = "TxM32";              //TxM=Transaction Monitoring
        /// <summary>
        /// Name of the error log in the user's temp folder. Every trapped header-builder exception
        /// appends a line to it. The field is public so the host can rename it, and the validation
        /// method quotes this name in its feedback text.
        /// </summary>
        public string raltaZoErrorLogFile = "raltaZoErr.log";
        //---------------------------------------------------------------

        private string baseURL = "";
        /// <summary>
        /// baseURL, declared just above, stays empty until SetIsTestMode runs. An empty base turns
        /// "oauth/token" into a relative URI that WebRequest.Create cannot use, so every request
        /// method fails until the mode is set. The three credential fields here are filled only by
        /// SetIsSNiP; before it runs, client_id and client_secret are sent as empty strings.
        /// </summary>
        private string serverToken = "";
        private string clientID = "";
        private string clientSecret = "";

        /// <summary>
        /// Plain-text copy of the headers built for the current request, one "Name: value" line
        /// each. Each header-sending method restarts it with the connection-method line, and each
        /// Get builder then appends its own line in call order. CreateTxMLogFile writes the result
        /// to disk, and the validation method can also return it to the caller.
        /// </summary>
        string logTxMHeadersText = "";


        //---------------------------------------------------------------
        public clsMTDForVATAPI()
        {
            // ServicePointManager is process-wide, so creating this object also limits every other
            // HttpWebRequest in the host program to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        //---------------------------------------------------------------
        public void SetIsTestMode(bool bTesting)
        {
            // Must run before SetIsSNiP, because SetIsSNiP reads bIsTestMode at the moment it
            // runs. Switching the mode later changes the base address here but leaves the previous
            // environment's credentials in place until SetIsSNiP is called again.
            bIsTestMode = bTesting;
            // The caller's appSettings keys of the same names replace the coded addresses.
            if (bTesting)
                baseURL = ConfigurationManager.AppSettings["SandboxBaseURL"] ?? SandboxBaseURL;
            else
                baseURL = ConfigurationManager.AppSettings["ProductionBaseURL"] ?? ProductionBaseURL;
        }

        //---------------------------------------------------------------
        public void SetIsSNiP(bool bSFW)
        {
            // Copies one of four credential sets into serverToken, clientID and clientSecret. For
            // example, SetIsTestMode(true) followed by SetIsSNiP(false) yields the CFW sandbox
            // set. A later SetIsTestMode(false) moves the base address to live but keeps those
            // sandbox credentials until this method runs again.
            if (!bSFW)
            {
                bIsSNiP = false;
                if (bIsTestMode)
                {
                    //Here are the free TEST SANDBOX details you need...
                    serverToken = CFWServerToken_TestSandbox;
                    clientID = CFWClientID_TestSandbox;
                    clientSecret = CFWClientSecret_TestSandbox;
                }
                else
                {
                    //Here are the production LIVE details that you need to change yourself once you've been invited as an official production-test-app HMRC vendor...
                    //Here you are...
                    serverToken = CFWServerToken_LiveProduction;
                    clientID = CFWClientID_LiveProduction;
                    clientSecret = CFWClientSecret_LiveProduction;
                }
            }
            else
            {
                bIsSNiP = true;
                if (bIsTestMode)
                {
                    //Here are the free TEST SANDBOX details you need...
                    serverToken = SFWServerToken_TestSandbox;
                    clientID = SFWClientID_TestSandbox;
                    clientSecret = SFWClientSecret_TestSandbox;
                }
                else
                {
                    //Here are the production LIVE details that you need to change yourself once you've been invited as an official production-test-app HMRC vendor...
                    //Here you are...
                    serverToken = SFWServerToken_LiveProduction;
                    clientID = SFWClientID_LiveProduction;
                    clientSecret = SFWClientSecret_LiveProduction;
                }
            }
        }

        //---------------------------------------------------------------
        public void ProvideAccountsUsernameForFraudPreventionTransactionMonitoring(string sUsername)
        {
            //TxM Header - Gov-Client-User-IDs
            sAccountsLoggedInUsername = sUsername;              //USER INPUT FROM ACCTG SW ===> loginUsername.Text
        }

        //---------------------------------------------------------------
        public void ProvideAccountsFormWindowSize(string formWidth, string formHeight)
        {
            //TxM Headers - Gov-Client-Window-Size & Gov-Client-Screens
            sAccountsFormWindowWidth = formWidth;               //USER INPUT FROM ACCTG SW ===> Me.Width
            // Both values go into Gov-Client-Window-Size exactly as given, with no escaping or
            // scaling. A width of "@@@" instead makes GetWindowSize measure the primary screen. An
            // empty width leaves the header value empty, whatever the height is.
            sAccountsFormWindowHeight = formHeight;             //USER INPUT FROM ACCTG SW ===> Me.Height
        }

        //---------------------------------------------------------------
        public void ProvideAccountsVersionNumber(string versionNum)
        {
            //TxM Headers - Gov-Vendor-Version
            sAccountsVersionNumber = versionNum;                //USER INPUT FROM ACCTG SW ===> appVersion
        }

        //---------------------------------------------------------------
        public void ProvideAccountsSerialNumber(string serialNum)
        {
            //TxM Headers - Gov-Vendor-License-IDs
            sAccountsSerialNumber = serialNum;                  //USER INPUT FROM ACCTG SW ===> txtSerialNum
        }

        //---------------------------------------------------------------
        public string TestInteropLinkToDllOk()
        {
            // Reports the mode, product flag and client ID currently held. A host calling across
            // the interop boundary can use it to confirm both the link and the order of its Set
            // calls. The client secret is not included in the text.
            return ("IsSNiP: " + bIsSNiP.ToString() + Environment.NewLine + "IsTestMode: " + bIsTestMode.ToString() + Environment.NewLine + "ClientID: " + clientID);
        }

        //---------------------------------------------------------------
        public void LoadBrowserForHMRCLoginToProvideAuthorisationCodeReadyToCopyAndPaste(enumAuthorisationRequest eRequiredAuthorisation)
        {
            // Maps the requested access to an OAuth scope: View asks for read:vat and Change asks
            // for write:vat. Any other value leaves the scope parameter empty in the URL.
            string sAuthReqScope = "";
            switch(eRequiredAuthorisation)
            {
                case enumAuthorisationRequest.View:
                    sAuthReqScope = "read:vat";
                    break;
                case enumAuthorisationRequest.Change:
                    sAuthReqScope = "write:vat";
                    break;
                default:
                    break;
            }

            string scope = sAuthReqScope;
            // The out-of-band redirect makes the authorisation page show the code to the user
            // rather than send it to a local listener. That is why the code is copied by hand into
            // ApplyAuthorisationCodeToGetTokens, which sends this same redirect value again.
            string redirectionURL = RedirectUri;

            // baseURL is joined into the format string itself, so a configured base address
            // containing { or } would make string.Format throw. clientID, scope and redirect are
            // inserted without URL escaping. With View selected, the query ends in scope=read:vat
            // followed by the redirect parameter.
            string UriToLoad = string.Format(baseURL + "oauth/authorize?response_type=code&client_id={0}&scope={1}&redirect_uri={2}", clientID, scope, redirectionURL);

            // Process.Start with a URL relies on the shell to open the default browser. If that
            // throws, the same URL is handed to Internet Explorer. That second Process.Start sits
            // outside any try, so its own failure reaches the caller as an exception.
            try
            {
                Process.Start(UriToLoad);
            }
            catch (Win32Exception)
            {
                //this one only happened once when running the C# sample in "VS Code" (i.e. developing third-party MTD VAT application)...so must be something to do with UAC/admin
                Process.Start("IExplore.exe", UriToLoad);
            }
            catch (Exception)
            { 
                // Any exception type other than Win32Exception takes the same Internet Explorer
                // fallback, so both catch blocks end the same way.
                Process.Start("IExplore.exe", UriToLoad);
            }
        }

        // An error reply's body as a JSON object, or null when it is empty or not a JSON object, such
        // as a gateway's HTML page.
        private static JObject ParseErrorBody(string sBody)
        {
            // Only JsonReaderException is caught here. Any other exception type raised while
            // parsing still propagates to the catch block that called this method.
            try
            {
                return JObject.Parse(sBody);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        //---------------------------------------------------------------
        public string ApplyAuthorisationCodeToGetTokens(string sAuthorisationCode)
        {
            // Exchanges the pasted authorisation code for tokens and returns the token endpoint's
            // JSON unparsed; the caller extracts access_token and refresh_token itself. A caught
            // failure returns text that begins with "Err:", so callers tell the two outcomes apart
            // by that prefix.
            string sResult = "";
            // uri is declared outside the try so that every error text below can quote the address
            // that was attempted, even when the failure came before the request was built.
            string uri = "";
            try
            {
                // string.Format with no arguments just returns the joined text here. A brace
                // inside a configured base URL would still make it throw, and that failure ends in
                // the generic catch.
                uri = string.Format(baseURL + "oauth/token");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                // The Accept value asks for version 1.0 of the API's JSON representation. Every
                // request in this class sends the same media type.
                request.Accept = "application/vnd.hmrc.1.0+json";
                // The body written below is a JSON document, not form-encoded fields, and this
                // header declares it as such.
                request.ContentType = "application/json";

                // Anonymous-type property names become the JSON keys verbatim, so client_id,
                // grant_type and the others must keep these exact spellings. redirect_uri repeats
                // the value used in the browser URL, and code is the text the user copied from the
                // authorisation page.
                string postData = JsonConvert.SerializeObject(new
                {
                    client_id = clientID,
                    client_secret = clientSecret,
                    grant_type = "authorization_code",
                    redirect_uri = RedirectUri,
                    code = sAuthorisationCode
                });

                //make request
                byte[] requestBytes = Encoding.UTF8.GetBytes(postData);
                // The request stream is opened only after every header is set, because
                // HttpWebRequest refuses header changes once writing has begun. The body must be
                // written and the stream closed before GetResponse sends the request.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                // GetResponse throws WebException for any status outside the success range, so
                // only successful replies reach the lines below. Error bodies are read in the
                // catch block instead.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                // The success body is returned as text. Nothing here checks that it is JSON or
                // that it holds any tokens.
                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                // The using block disposes the error response and frees its connection. Response
                // is null when no HTTP reply arrived at all, for example after a name-resolution
                // failure, a refused connection or a timeout; the method then returns before the
                // status switch.
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL [ApplyAuthorisationCodeToGetTokens] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    // sCode and sMessage start empty. An empty sMessage is what later selects the
                    // exception-text branch in each case of the switch.
                    string sCode = "";
                    string sMessage = "";

                    // The error stream is read once into a string. The JSON parse and the Contains
                    // test below both work on that same copy, since the stream itself cannot be
                    // read a second time.
                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    // An empty error body, or one that is not a JSON object, such as a gateway's HTML
                    // page, skips parsing. sMessage stays empty, and the fallback branch below then
                    // includes the whole exception text instead.
                    if(joe != null)
                    {
                        // The body's own "error" field is the code. A body without one, such as
                        // one that only has "errors", gives "???".
                        if (joe.SelectToken("error") != null)
                            sCode = joe.SelectToken("error").ToString();
                        else
                            sCode = "???";

                        // Any JSON object body therefore leaves sMessage non-empty, even if only
                        // as "??????". The detailed Code and Message texts below are then chosen,
                        // and the exception-text fallbacks apply only when parsing returned null.
                        if (joe.SelectToken("error_description") != null)
                            sMessage = joe.SelectToken("error_description").ToString();
                        else
                            sMessage = "??????";

                        // Contains is a case-sensitive search of the raw text, so "errors" found
                        // anywhere, even inside a description value, replaces the message with the
                        // whole body. For example, a body with error "invalid_request" and an
                        // "errors" array returns Code = invalid_request and the full JSON as
                        // Message.
                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }

                    // Each case builds "Err:<status> [method]" plus the URI, then either Code and
                    // Message or, when sMessage is empty, the full exception text. The 500 and 503
                    // wording differs from the rest, but every case has this layout.
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [ApplyAuthorisationCodeToGetTokens] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            if (sMessage != "")
                                return "Err:500 [ApplyAuthorisationCodeToGetTokens] - An internal HMRC error has occurred." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:500 [ApplyAuthorisationCodeToGetTokens] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [ApplyAuthorisationCodeToGetTokens] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [ApplyAuthorisationCodeToGetTokens] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        // Any status without its own case, for example 429 or 502, lands here with
                        // the same choice between parsed fields and exception text.
                        default:
                            if (sMessage != "")
                                return "Err:WebException [ApplyAuthorisationCodeToGetTokens] - Default:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [ApplyAuthorisationCodeToGetTokens] - Default:.." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures that are not WebException end here with the full exception text. One
                // example is the relative URI built from an unset baseURL.
                return "Err:Exception [ApplyAuthorisationCodeToGetTokens] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string UseRefreshTokenToGetNewAccessAndRefreshTokens(string sRefreshToken)
        {
            // Same exchange as ApplyAuthorisationCodeToGetTokens, but with grant_type
            // refresh_token. The reply carries the new token pair as raw JSON for the caller to
            // parse and store.
            string sResult = "";
            string uri = "";
            try
            {
                uri = string.Format(baseURL + "oauth/token");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";

                // The body has no redirect_uri or code; this grant identifies the session by
                // refresh_token alone, together with the client credentials.
                string postData = JsonConvert.SerializeObject(new
                {
                    client_id = clientID,
                    client_secret = clientSecret,
                    grant_type = "refresh_token",
                    refresh_token = sRefreshToken
                });

                //make request
                byte[] requestBytes = Encoding.UTF8.GetBytes(postData);
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    // Same early return as in ApplyAuthorisationCodeToGetTokens when no HTTP reply
                    // arrived; the text carries the URI and the full exception.
                    if (exception.Response == null)
                        return "Err:NULL [UseRefreshTokenToGetNewAccessAndRefreshTokens] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        // The OAuth-style error and error_description fields are read with the
                        // same "???" and "??????" markers, so any JSON object body again makes
                        // sMessage non-empty.
                        if (joe.SelectToken("error") != null)
                            sCode = joe.SelectToken("error").ToString();
                        else
                            sCode = "???";

                        if (joe.SelectToken("error_description") != null)
                            sMessage = joe.SelectToken("error_description").ToString();
                        else
                            sMessage = "??????";

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        // Only the 400 case falls back to exception text when sMessage is empty.
                        // The 401 to 503 cases always print Code and Message, which are blank for
                        // a body that was not a JSON object, and they leave out the URI.
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            return "Err:401 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.Forbidden: //403
                            return "Err:403 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.NotFound: //404
                            return "Err:404 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.InternalServerError: // 500
                            // The 500 text also carries the exception, so the stack trace is kept
                            // for server errors even when a message was parsed.
                            return "Err:500 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - An internal HMRC error has occurred. " + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            return "Err:503 [UseRefreshTokenToGetNewAccessAndRefreshTokens] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        // Here the exception text comes before Code and Message, after a blank
                        // line, so the parsed fields appear at the end of the result.
                        default: //something else?!?...
                            return "Err:WebException [UseRefreshTokenToGetNewAccessAndRefreshTokens] - Default:" + Environment.NewLine + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                    }
                }
            }
            catch (Exception exception) //.NET clsException from code above...
            {
                // Unlike the other request methods, this generic failure text does not include the
                // URI.
                return "Err:Exception [UseRefreshTokenToGetNewAccessAndRefreshTokens] - Normal:" + Environment.NewLine + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string RetrieveVATObligationsAPI(string sAccessToken, string sVatRegNum, string sFromDate, string sToDate, string sStatus)
        {
            string sResult = "";
            string uri = "";
            try
            {
                // An empty status leaves the parameter out entirely. A null status does not equal
                // "" and takes the second form, where string.Format writes null as nothing, giving
                // a trailing status= with no value.
                if (sStatus == "")
                {
                    // The VAT number and dates are inserted without escaping, so the caller must
                    // pass them already in the text form the query needs, for example dates
                    // written as yyyy-MM-dd.
                    uri = string.Format(baseURL + "organisations/vat/{0}/obligations?from={1}&to={2}", sVatRegNum, sFromDate, sToDate);
                }
                else
                {
                    uri = string.Format(baseURL + "organisations/vat/{0}/obligations?from={1}&to={2}&status={3}", sVatRegNum, sFromDate, sToDate, sStatus);
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";
                // The caller's access token is sent as a bearer credential. This method neither
                // refreshes it nor checks its expiry.
                request.Headers.Add("Authorization", "Bearer " + sAccessToken);

                //----------------------------------------------------------
                //ATTEMPT AT TxM HEADERS...

                try
                {
                    // The header block runs before GetResponse because headers cannot be added
                    // once the request is sent. This line restarts logTxMHeadersText, and each
                    // builder below appends its own line in call order, so the log mirrors the
                    // order of the headers. The empty catch lets the request go out with whatever
                    // headers were added before an exception.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    // Each builder catches its own exceptions, writes them to the temp error log
                    // and returns an empty or partial value. A value that cannot be read therefore
                    // normally gives an empty header rather than ending the block.
                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());
                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    // The timestamp is taken after the IP lookup above. Right after this block,
                    // the log file named after this method is written, before the request is sent,
                    // so the log exists even if the call then fails.
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp());
                }
                catch (Exception)
                {
                }

                //Create a TxM Log file...
                CreateTxMLogFile("obligations");
                //----------------------------------------------------------

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // The whole JSON body is read as text. Closing the response below also closes the
                // stream the reader was using.
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    // As in the token methods, a missing response means no HTTP reply arrived; the
                    // result then carries the URI and the full exception.
                    if (exception.Response == null)
                        return "Err:NULL [RetrieveVATObligationsAPI] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    // The body is read once into a string so that both the parse and the text
                    // searches below use the same copy.
                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        // The code comes from a text search of the whole body: "statusCode" is
                        // preferred, then "code". Both searches are case-sensitive, so
                        // "statusCode" does not also satisfy the "code" test. With neither
                        // present, sCode stays empty.
                        if (sExceptionResponse.Contains("statusCode"))
                            sCode = joe.SelectToken("statusCode").ToString();
                        else if(sExceptionResponse.Contains("code"))
                            sCode = joe.SelectToken("code").ToString();

                        // The top-level "message" becomes the text. When the body also contains
                        // "errors", the next step replaces it with the whole body, so a reply
                        // listing several errors is returned complete.
                        if (sExceptionResponse.Contains("message"))
                            sMessage = joe.SelectToken("message").ToString();

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    // Unlike the token methods, a JSON body with neither "message" nor "errors"
                    // leaves sMessage empty here, so such replies take the exception-text
                    // branches.
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            // For a JSON error body with code and message, the text reads Err:400
                            // [RetrieveVATObligationsAPI], then the URI, then Code = <code> and
                            // Message = <message>. When an "errors" list is present, Message holds
                            // the full body.
                            if (sMessage != "")
                                return "Err:400 [RetrieveVATObligationsAPI] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [RetrieveVATObligationsAPI] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [RetrieveVATObligationsAPI] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [RetrieveVATObligationsAPI] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [RetrieveVATObligationsAPI] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [RetrieveVATObligationsAPI] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [RetrieveVATObligationsAPI] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [RetrieveVATObligationsAPI] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            // Both 500 branches include the exception text. The detailed branch
                            // adds it after Code and Message.
                            if (sMessage != "")
                                return "Err:500 [RetrieveVATObligationsAPI] - An internal HMRC error has occurred. " + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();
                            else
                                return "Err:500 [RetrieveVATObligationsAPI] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [RetrieveVATObligationsAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [RetrieveVATObligationsAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        default:
                            // The default branches include the exception text whether or not a
                            // message was parsed; the parsed fields follow it.
                            if (sMessage != "")
                                return "Err:WebException [RetrieveVATObligationsAPI] - Default." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [RetrieveVATObligationsAPI] - Default..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                // Non-web failures end here, with the URI that was being used.
                return "Err:Exception [RetrieveVATObligationsAPI] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string SubmitVATReturnForPeriodAPI(string sAccessToken, string sVatRegNum,
            string sPeriodKey, decimal dVatDueSales, decimal dVatDueAcquisitions, decimal dTotalVatDue,
            decimal dVatReclaimedCurrPeriod, decimal dNetVatDue, decimal dTotalValueSalesExVAT,
            decimal dTotalValuePurchasesExVAT, decimal dTotalValueGoodsSuppliedExVAT, decimal dTotalAcquisitionsExVAT,
            bool bFinalised)
        {
            string sResult = "";
            string uri = "";
            try
            {
                // The VAT number goes into the path unescaped. The return figures travel in the
                // JSON body, not in the URL.
                uri = string.Format(baseURL + "organisations/vat/{0}/returns", sVatRegNum);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Bearer " + sAccessToken);

                //----------------------------------------------------------
                //ATTEMPT AT TxM HEADERS...

                try
                {
                    // The headers and the TxM log are completed before GetRequestStream further
                    // down, because HttpWebRequest accepts no new headers once the body is being
                    // written. The log for this method is TxM32-submit.log.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());
                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp());
                }
                catch (Exception)
                {
                }

                //Create a TxM Log file...
                CreateTxMLogFile("submit");            
                //----------------------------------------------------------

                string postData = JsonConvert.SerializeObject(new
                {
                    periodKey = sPeriodKey,
                    vatDueSales = dVatDueSales,
                    vatDueAcquisitions = dVatDueAcquisitions,
                    totalVatDue = dTotalVatDue,
                    vatReclaimedCurrPeriod = dVatReclaimedCurrPeriod,
                    netVatDue = dNetVatDue,
                    totalValueSalesExVAT = dTotalValueSalesExVAT,
                    totalValuePurchasesExVAT = dTotalValuePurchasesExVAT,
                    totalValueGoodsSuppliedExVAT = dTotalValueGoodsSuppliedExVAT,
                    totalAcquisitionsExVAT = dTotalAcquisitionsExVAT,
                    finalised = bFinalised
                });

                //make request
                byte[] requestBytes = Encoding.UTF8.GetBytes(postData);
                // The body was serialised above with Json.NET, which writes each decimal as a JSON
                // number and finalised as true or false. The anonymous property names are the JSON
                // keys, so renaming one changes what is sent. No rounding or sign check happens
                // here; the caller supplies the figures exactly as they should go out.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                // Success returns the reply's JSON unchanged. A rejected return arrives as
                // WebException and is reported below with the reply's own code; nothing is
                // retried, so the caller decides whether to submit again.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL [SubmitVATReturnForPeriodAPI] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        if (sExceptionResponse.Contains("statusCode"))
                            sCode = joe.SelectToken("statusCode").ToString();
                        else if(sExceptionResponse.Contains("code"))
                            sCode = joe.SelectToken("code").ToString();

                        if (sExceptionResponse.Contains("message"))
                            sMessage = joe.SelectToken("message").ToString();

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [SubmitVATReturnForPeriodAPI] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            if (sMessage != "")
                                return "Err:500 [SubmitVATReturnForPeriodAPI] - An internal HMRC error has occurred. " + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();
                            else
                                return "Err:500 [SubmitVATReturnForPeriodAPI] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [SubmitVATReturnForPeriodAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [SubmitVATReturnForPeriodAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        default:
                            if (sMessage != "")
                                return "Err:WebException [SubmitVATReturnForPeriodAPI] - Default." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [SubmitVATReturnForPeriodAPI] - Default..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception [SubmitVATReturnForPeriodAPI] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string ViewVATReturnAPI(string sAccessToken, string sVatRegNum, string sPeriodKey)
        {
            string sResult = "";
            string uri = "";
            try
            {
                // The period key is escaped because it becomes a path segment. A character such as
                // '#' would otherwise start a URL fragment and cut the path short, while letters
                // and digits pass through unchanged. The VAT number is not escaped.
                sPeriodKey = System.Uri.EscapeDataString(sPeriodKey);
                uri = string.Format(baseURL + "organisations/vat/{0}/returns/{1}", sVatRegNum, sPeriodKey);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Bearer " + sAccessToken);

                //----------------------------------------------------------
                //ATTEMPT AT TxM HEADERS...

                try
                {
                    // Same header block as the other VAT calls. It restarts logTxMHeadersText, and
                    // its log goes to TxM32-view.log.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());
                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp());
                }
                catch (Exception)
                {
                }

                //Create a TxM Log file...
                CreateTxMLogFile("view");
                //----------------------------------------------------------

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL [ViewVATReturnAPI] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        if (sExceptionResponse.Contains("statusCode"))
                            sCode = joe.SelectToken("statusCode").ToString();
                        else if(sExceptionResponse.Contains("code"))
                            sCode = joe.SelectToken("code").ToString();

                        if (sExceptionResponse.Contains("message"))
                            sMessage = joe.SelectToken("message").ToString();

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [ViewVATReturnAPI] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [ViewVATReturnAPI] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [ViewVATReturnAPI] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [ViewVATReturnAPI] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [ViewVATReturnAPI] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [ViewVATReturnAPI] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [ViewVATReturnAPI] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [ViewVATReturnAPI] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            if (sMessage != "")
                                return "Err:500 [ViewVATReturnAPI] - An internal HMRC error has occurred. " + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();
                            else
                                return "Err:500 [ViewVATReturnAPI] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [ViewVATReturnAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [ViewVATReturnAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        default:
                            if (sMessage != "")
                                return "Err:WebException [ViewVATReturnAPI] - Default." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [ViewVATReturnAPI] - Default..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception [ViewVATReturnAPI] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string RetrieveVATLiabilitiesAPI(string sAccessToken, string sVatRegNum, string sFromDate,
            string sToDate)
        {
            string sResult = "";
            string uri = "";
            try
            {
                // Same query shape as the obligations call, without the optional status; both
                // dates are required by this format and are inserted unescaped.
                uri = string.Format(baseURL + "organisations/vat/{0}/liabilities?from={1}&to={2}", sVatRegNum, sFromDate, sToDate);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Bearer " + sAccessToken);

                //----------------------------------------------------------
                //ATTEMPT AT TxM HEADERS...

                try
                {
                    // Same header block as the other VAT calls; its log goes to
                    // TxM32-liabilities.log.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());
                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp());
                }
                catch (Exception)
                {
                }

                //Create a TxM Log file...
                CreateTxMLogFile("liabilities");
                //----------------------------------------------------------

                if (bIsTestMode)
                {
                    // Added only in sandbox mode and after the log file is written, so this header
                    // never appears in the TxM log. It still comes before GetResponse, the last
                    // point at which headers can be added.
                    request.Headers.Add("Gov-Test-Scenario", "MULTIPLE_LIABILITIES");  //this is a test header.
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL [RetrieveVATLiabilitiesAPI] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        if (sExceptionResponse.Contains("statusCode"))
                            sCode = joe.SelectToken("statusCode").ToString();
                        else if(sExceptionResponse.Contains("code"))
                            sCode = joe.SelectToken("code").ToString();

                        if (sExceptionResponse.Contains("message"))
                            sMessage = joe.SelectToken("message").ToString();

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [RetrieveVATLiabilitiesAPI] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            if (sMessage != "")
                                return "Err:500 [RetrieveVATLiabilitiesAPI] - An internal HMRC error has occurred. " + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();
                            else
                                return "Err:500 [RetrieveVATLiabilitiesAPI] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [RetrieveVATLiabilitiesAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [RetrieveVATLiabilitiesAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        default:
                            if (sMessage != "")
                                return "Err:WebException [RetrieveVATLiabilitiesAPI] - Default." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [RetrieveVATLiabilitiesAPI] - Default..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception [RetrieveVATLiabilitiesAPI] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string RetrieveVATPaymentsAPI(string sAccessToken, string sVatRegNum, string sFromDate,
            string sToDate)
        {
            string sResult = "";
            string uri = "";
            try
            {
                // Same query layout as the liabilities call; from and to are inserted unescaped.
                uri = string.Format(baseURL + "organisations/vat/{0}/payments?from={1}&to={2}", sVatRegNum, sFromDate, sToDate);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Bearer " + sAccessToken);

                //----------------------------------------------------------
                //ATTEMPT AT TxM HEADERS...

                try
                {
                    // Same header block as the other VAT calls; its log goes to
                    // TxM32-payments.log.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());
                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp());
                }
                catch (Exception)
                {
                }

                //Create a TxM Log file...
                CreateTxMLogFile("payments");
                //----------------------------------------------------------

                if (bIsTestMode)
                {
                    // As with liabilities, the test header is added only in sandbox mode and is
                    // left out of TxM32-payments.log because the log is already written.
                    request.Headers.Add("Gov-Test-Scenario", "MULTIPLE_PAYMENTS");       //this is a test header.
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                sResult = content;
                return sResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL [RetrieveVATPaymentsAPI] - WebException response:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();

                    JObject joe = ParseErrorBody(sExceptionResponse);

                    if(joe != null)
                    {
                        if (sExceptionResponse.Contains("statusCode"))
                            sCode = joe.SelectToken("statusCode").ToString();
                        else if(sExceptionResponse.Contains("code"))
                            sCode = joe.SelectToken("code").ToString();

                        if (sExceptionResponse.Contains("message"))
                            sMessage = joe.SelectToken("message").ToString();

                        if (sExceptionResponse.Contains("errors"))
                            sMessage = sExceptionResponse;               //Entire JSON response contains full error detail
                    }
                
                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            if (sMessage != "")
                                return "Err:400 [RetrieveVATPaymentsAPI] - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:400 [RetrieveVATPaymentsAPI] - The remote server returned an error: (400) Bad Request..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Unauthorized: //401
                            if (sMessage != "")
                                return "Err:401 [RetrieveVATPaymentsAPI] - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:401 [RetrieveVATPaymentsAPI] - The remote server returned an error: (401) Unauthorized..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.Forbidden: //403
                            if (sMessage != "")
                                return "Err:403 [RetrieveVATPaymentsAPI] - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:403 [RetrieveVATPaymentsAPI] - The remote server returned an error: (403) Forbidden..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.NotFound: //404
                            if (sMessage != "")
                                return "Err:404 [RetrieveVATPaymentsAPI] - The remote server returned an error: (404) Not Found." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:404 [RetrieveVATPaymentsAPI] - The remote server returned an error: (404) Not Found..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.InternalServerError: // 500
                            if (sMessage != "")
                                return "Err:500 [RetrieveVATPaymentsAPI] - An internal HMRC error has occurred. " + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();
                            else
                                return "Err:500 [RetrieveVATPaymentsAPI] - An internal HMRC error has occurred..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            if (sMessage != "")
                                return "Err:503 [RetrieveVATPaymentsAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:503 [RetrieveVATPaymentsAPI] - Service Unavailable. The remote server returned an error: (503) Server Unavailable..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();

                        default:
                            if (sMessage != "")
                                return "Err:WebException [RetrieveVATPaymentsAPI] - Default." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                            else
                                return "Err:WebException [RetrieveVATPaymentsAPI] - Default..." + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception [RetrieveVATPaymentsAPI] - Normal:" + Environment.NewLine + "[URI = " + uri + "]" + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string RetrieveVATObligationsORIG()
        {
            // Runs a whole grant in one call. It opens the authorisation page, exchanges the code
            // assigned below for tokens, and then reads obligations for a fixed VAT number and
            // date range. The browser step does not feed anything back into this method.
            string scope = "read:vat";
            string redirectionURL = RedirectUri;
            string authorisationCode = "";

            // This is the same URL that the browser-launch method builds for View. Here
            // Process.Start has no fallback and no try, so a failure reaches the caller.
            Process.Start(string.Format(baseURL + "oauth/authorize?response_type=code&client_id={0}&scope={1}&redirect_uri={2}", clientID, scope, redirectionURL));

            authorisationCode = "YOUR_AUTHORISATION_CODE";

            //Get a new access_token and refresh_token using the authorisation code...
            HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "oauth/token"));
            request2.Method = "POST";
            request2.Accept = "application/vnd.hmrc.1.0+json";
            request2.ContentType = "application/json";

            var postData = JsonConvert.SerializeObject(new
            {
                client_id = clientID,
                client_secret = clientSecret,
                grant_type = "authorization_code",
                redirect_uri = redirectionURL,
                code = authorisationCode
            });

            //make request
            var requestBytes = Encoding.UTF8.GetBytes(postData);
            var requestStream = request2.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            var response2 = (HttpWebResponse)request2.GetResponse();
            var content2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
            response2.Close();

            // The token exchange sits outside the try, so any HTTP or parse failure up to this
            // point reaches the caller as an exception. Parsing expects every named field: a
            // missing one makes SelectToken return null, and the following ToString or int cast
            // then throws. expires_in is read as a whole number of seconds.
            JObject joe = JObject.Parse(content2);
            String access_token = joe.SelectToken("access_token").ToString();
            String refresh_token = joe.SelectToken("refresh_token").ToString();
            int expires_in = (int)joe.SelectToken("expires_in");
            String scope2 = joe.SelectToken("scope").ToString();
            String token_type2 = joe.SelectToken("token_type").ToString();


            //========================================================================================================

            //TESTING AN API THAT REQUIRES THE GRANTED USER'S TOKEN TO BE SUPPLIED...
            string sVATNumber = "666360053";
            string sFromDate = "2018-09-01";
            string sToDate = "2018-12-31";

            try
            {
                // This request carries only Accept and Authorization. It sends no fraud-prevention
                // headers and writes no TxM log, unlike RetrieveVATObligationsAPI.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "organisations/vat/{0}/obligations?from={1}&to={2}", sVATNumber, sFromDate, sToDate));
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.Headers.Add("Authorization", "Bearer " + access_token);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                return content;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL - WebException response:" + Environment.NewLine + Environment.NewLine + exception.ToString();

                    string sCode = "";
                    string sMessage = "";

                    // The error body is read once. An unparsable body is replaced by an empty
                    // JObject, so the lookups below find nothing instead of failing.
                    string sExceptionResponse = new StreamReader(exception.Response.GetResponseStream()).ReadToEnd();
                    // A body that is not a JSON object, such as a gateway's HTML page, leaves the code
                    // and message empty.
                    JObject joeErr = ParseErrorBody(sExceptionResponse) ?? new JObject();

                    // The ?. operators turn a missing field into null, which joins into the text
                    // as nothing. A body without "statusCode" always takes the "code" lookup,
                    // which is blank when that field is absent too.
                    if (sExceptionResponse.Contains("statusCode"))
                        sCode = joeErr.SelectToken("statusCode")?.ToString();
                    else
                        sCode = joeErr.SelectToken("code")?.ToString();

                    if (sExceptionResponse.Contains("message"))
                        sMessage = joeErr.SelectToken("message")?.ToString();

                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: //400
                            return "Err:400 - The remote server returned an error: (400) Bad Request." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.Unauthorized: //401
                            return "Err:401 - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.Forbidden: //403
                            return "Err:403 - The remote server returned an error: (403) Forbidden." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.NotFound: //404
                            return "Err:404 - The remote server returned an error: (404) Not Found." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.InternalServerError: // 500
                            // Only the 500 text adds the exception; the other cases show code and
                            // message alone, without the URI.
                            return "Err:500 - An internal HMRC error has occurred. " + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable: //503
                            return "Err:503 - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        default: //something else?!?...
                            return "Err:WebException - Default:" + Environment.NewLine + Environment.NewLine + exception.ToString() + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;
                    }
                }
            }
            catch (Exception exception) //.NET clsException from code above...
            {
                return "Err:Exception - Normal:" + Environment.NewLine + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string TestHelloWorld()
        {
            // Calls the open hello endpoint without a token. There is no try, so a network error
            // or an error status reaches the caller as an exception instead of "Err:" text.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "hello/world"));
            request.Method = "GET";
            request.Accept = "application/vnd.hmrc.1.0+json";

            var response = (HttpWebResponse)request.GetResponse();
            var content = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();

            return content;
        }

        //---------------------------------------------------------------
        public string TestHelloApplication()
        {
            try
            {
                // Builds the hello request first and sends it only after a client-credentials
                // token has been fetched through request2. The token belongs to the application
                // alone; no user sign-in is involved.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "hello/application"));
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";


                HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "oauth/token"));
                request2.Method = "POST";
                request2.Accept = "application/vnd.hmrc.1.0+json";
                request2.ContentType = "application/json";

                var postData = JsonConvert.SerializeObject(new
                {
                    client_secret = clientSecret,
                    client_id = clientID,
                    grant_type = "client_credentials"
                });

                //make request
                var requestBytes = Encoding.UTF8.GetBytes(postData);
                var requestStream = request2.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                var response2 = (HttpWebResponse)request2.GetResponse();
                var content2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                response2.Close();

                // Only access_token is read from the token reply. If it is missing, ToString on
                // null throws and the generic catch returns Err:Exception.
                JObject joe = JObject.Parse(content2);
                String sToken = joe.SelectToken("access_token").ToString();

                // Adding Authorization now is allowed because the hello request has not been sent
                // or written to yet.
                request.Headers.Add("Authorization", "Bearer " + sToken);

                // The hello request goes out only here, after its Authorization header is in
                // place.
                var response = (HttpWebResponse)request.GetResponse();
                var content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                return content;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL - WebException response:" + Environment.NewLine + Environment.NewLine + exception.ToString();

                    // A body that is not a JSON object, such as a gateway's HTML page, leaves the code
                    // and message empty.
                    JObject joe = ParseErrorBody(new StreamReader(exception.Response.GetResponseStream()).ReadToEnd()) ?? new JObject();
                    // Only 401, 500, 503 and 404 get their own text. Any other status, including
                    // 400 and 403, falls to the default case and returns the exception text
                    // without the parsed code and message.
                    string sCode = joe.SelectToken("code")?.ToString();
                    string sMessage = joe.SelectToken("message")?.ToString();

                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            return "Err:401 - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.InternalServerError:
                            return "Err:500 - An internal HMRC error has occurred. " + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable:
                            return "Err:503 - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.NotFound:
                            return "Err:404 - The remote server returned an error: (404) Not Found." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        default:
                            return "Err:WebException - Default:" + Environment.NewLine + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception - Normal:" + Environment.NewLine + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string FraudPreventionHeaders_ValidateWithNewTestAPI(bool bAppendHeadersLogFileContentToResult = false)
        {
            // Zeroed first so that the count reported below covers only this call's header
            // builders and log file writes.
            iNumHeaderErrs = 0;     //Start count of header generator trapped exceptions...
            try
            {
                String sTestApiResult = "";

                // Uses the same client-credentials token flow as TestHelloApplication, but aimed
                // at the header validation endpoint. The endpoint's JSON response about the
                // headers it received is the main result.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "test/fraud-prevention-headers/validate"));
                request.Method = "GET";
                request.Accept = "application/vnd.hmrc.1.0+json";

                //Get a token for the request...
                HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "oauth/token"));
                request2.Method = "POST";
                request2.Accept = "application/vnd.hmrc.1.0+json";
                request2.ContentType = "application/json";

                var postData = JsonConvert.SerializeObject(new
                {
                    client_secret = clientSecret,
                    client_id = clientID,
                    grant_type = "client_credentials"
                });

                //make request
                var requestBytes = Encoding.UTF8.GetBytes(postData);
                var requestStream = request2.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                var response2 = (HttpWebResponse)request2.GetResponse();
                var content2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                response2.Close();

                JObject joe = JObject.Parse(content2);

                // A token reply without access_token makes ToString throw on null, and the generic
                // catch then returns Err:Exception before any header is built.
                String sToken = joe.SelectToken("access_token").ToString();
                request.Headers.Add("Authorization", "Bearer " + sToken);

                //========================================================================================================
                //FRAUD PREVENTION HEADER TESTING...

                //--- START OF REQUEST HEADERS FOR TEST TRANSACTION MONITORING...
                try
                {
                    // Same header block and order as the VAT calls, so the result reflects what
                    // those calls send, apart from the sandbox-only test-scenario header. Its log
                    // goes to TxM32-testing.log.
                    request.Headers.Add("Gov-Client-Connection-Method", "DESKTOP_APP_DIRECT");
                    logTxMHeadersText = "Gov-Client-Connection-Method: DESKTOP_APP_DIRECT" + Environment.NewLine;

                    request.Headers.Add("Gov-Client-Device-ID", GetOrCreateUniqueDeviceGUID());         //ok

                    request.Headers.Add("Gov-Client-User-IDs", GetWindowsUsernameAndDomain());
                    request.Headers.Add("Gov-Client-Timezone", GetUTCTimeZone());
                    request.Headers.Add("Gov-Client-Local-IPs", GetLocalIPAddresses());
                    request.Headers.Add("Gov-Client-MAC-Addresses", GetMacAddresses());                 //ok
                    request.Headers.Add("Gov-Client-Screens", GetScreenDetails());
                    request.Headers.Add("Gov-Client-Window-Size", GetWindowSize());
                    request.Headers.Add("Gov-Client-User-Agent", GetOSAndPCDetails());                  //ok
                    request.Headers.Add("Gov-Vendor-Version", GetVendorVersion());
                    request.Headers.Add("Gov-Vendor-License-IDs", GetLicenseID());
                    request.Headers.Add("Gov-Vendor-Product-Name", GetVendorProductName());
                    request.Headers.Add("Gov-Client-Local-IPs-Timestamp", GetLocalIPTimeStamp()); 
                }
                catch (Exception)
                {

                }
                //--- END OF REQUEST HEADERS FOR TEST TRANSACTION MONITORING...

                //Create a TxM Log file...
                CreateTxMLogFile("testing");

                //========================================================================================================

                var response = (HttpWebResponse)request.GetResponse();
                // The endpoint's JSON is kept as text. It is returned alone unless the caller
                // asked for the summary below.
                sTestApiResult = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                // With the flag set, the reply is preceded by a summary line and followed by
                // logTxMHeadersText. For example, two builders that trapped exceptions give "2 x
                // Trapped Exceptions occurred..." naming the temp error log; with none, the
                // summary says the headers were retrieved without exceptions.
                if(bAppendHeadersLogFileContentToResult)
                {
                    if (iNumHeaderErrs > 0)
                        return "ZENTRIX TEST FEEDBACK: " + iNumHeaderErrs.ToString() + " x Trapped Exceptions occurred when generating the Headers, so please check the " + raltaZoErrorLogFile + " file in the PC's temp folder for error details. (e.g: C:\\Users\\xxx\\AppData\\Local\\Temp\\" + raltaZoErrorLogFile + ")." + Environment.NewLine + Environment.NewLine +"HMRC TEST API Feedback:" + Environment.NewLine + sTestApiResult + Environment.NewLine + Environment.NewLine + logTxMHeadersText + Environment.NewLine + Environment.NewLine;
                    else
                        return "ZENTRIX TEST FEEDBACK: Fine...Fraud Prevention Headers retrieved with no exceptions." + Environment.NewLine + Environment.NewLine +"HMRC TEST API Feedback:" + Environment.NewLine + sTestApiResult + Environment.NewLine + Environment.NewLine + logTxMHeadersText;
                }
                else
                    return sTestApiResult;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL - WebException response:" + Environment.NewLine + Environment.NewLine + exception.ToString();

                    // A body that is not a JSON object, such as a gateway's HTML page, leaves the code
                    // and message empty.
                    JObject joe = ParseErrorBody(new StreamReader(exception.Response.GetResponseStream()).ReadToEnd()) ?? new JObject();
                    String sCode = joe.SelectToken("code")?.ToString();
                    String sMessage = joe.SelectToken("message")?.ToString();

                    var httpResponse = (HttpWebResponse)response;
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            return "Err:401 - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.InternalServerError:
                            return "Err:500 - An internal HMRC error has occurred. " + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable:
                            return "Err:503 - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.NotFound:
                            return "Err:404 - The remote server returned an error: (404) Not Found." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        default:
                            return "Err:WebException - Default:" + Environment.NewLine + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception - Normal:" + Environment.NewLine + Environment.NewLine + exception.ToString();
            }
        }

        //---------------------------------------------------------------
        public string TestHelloUser()
        {
            //Open up Web Browser to get the URL so that the user can login and click give permission for us to access their HMRC portal to accesses on behalf of the taxpayer.
            //The response back is an authorisation code used to get the access_token and refresh_token.
            string scope = "hello";
            // Runs the full user-restricted flow with the hello scope. It opens the authorisation
            // page, exchanges the code assigned below, refreshes once, and calls hello/user.
            // Nothing in it is caught, so any HTTP or parse failure reaches the caller as an
            // exception.
            string redirectionURL = RedirectUri;
            string authorisationCode = "";

            Process.Start(string.Format(baseURL + "oauth/authorize?response_type=code&client_id={0}&scope={1}&redirect_uri={2}", clientID, scope, redirectionURL));

            authorisationCode = "YOUR_AUTHORISATION_CODE";

            //Get a new access_token and refresh_token using the authorisation code...
            String sOauthToken = string.Format(baseURL + "oauth/token");
            HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(sOauthToken);
            request2.Method = "POST";
            request2.Accept = "application/vnd.hmrc.1.0+json";
            request2.ContentType = "application/json";

            var postData = JsonConvert.SerializeObject(new
            {
                client_id = clientID,
                client_secret = clientSecret,
                grant_type = "authorization_code",
                redirect_uri = redirectionURL,
                code = authorisationCode
            });

            //make request
            var requestBytes = Encoding.UTF8.GetBytes(postData);
            var requestStream = request2.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            // The first token reply must carry every field read below; a missing one throws on
            // null.
            var response2 = (HttpWebResponse)request2.GetResponse();
            var content2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
            response2.Close();

            JObject joe = JObject.Parse(content2);
            String access_token = joe.SelectToken("access_token").ToString();
            String refresh_token = joe.SelectToken("refresh_token").ToString();
            int expires_in = (int)joe.SelectToken("expires_in");
            String scope2 = joe.SelectToken("scope").ToString();
            String token_type2 = joe.SelectToken("token_type").ToString();

            //Some time later...(up to the client application)
            //Refresh the tokens using the refresh token...

            HttpWebRequest request3 = (HttpWebRequest)WebRequest.Create(sOauthToken);
            // The refresh reuses the same token URL. Its reply replaces access_token,
            // refresh_token and expires_in before the hello/user call.
            request3.Method = "POST";
            request3.Accept = "application/vnd.hmrc.1.0+json";
            request3.ContentType = "application/json";

            postData = JsonConvert.SerializeObject(new
            {
                client_id = clientID,
                client_secret = clientSecret,
                grant_type = "refresh_token",
                refresh_token = refresh_token
            });

            //make request
            requestBytes = Encoding.UTF8.GetBytes(postData);
            requestStream = request3.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            var response3 = (HttpWebResponse)request3.GetResponse();
            var content3 = new StreamReader(response3.GetResponseStream()).ReadToEnd();
            response3.Close();

            JObject joe3 = JObject.Parse(content3);
            access_token = joe3.SelectToken("access_token").ToString();
            refresh_token = joe3.SelectToken("refresh_token").ToString();
            expires_in = (int)joe3.SelectToken("expires_in");
            scope2 = joe.SelectToken("scope").ToString();
            token_type2 = joe3.SelectToken("token_type").ToString();

            //========================================================================================================

            //TESTING AN API THAT REQUIRES THE GRANTED USER'S TOKEN TO BE SUPPLIED...

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "hello/user"));
            request.Method = "GET";
            request.Accept = "application/vnd.hmrc.1.0+json";
            // The refreshed access token, not the first one, authorises this call.
            request.Headers.Add("Authorization", "Bearer " + access_token);

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();

            return content;
        }

        //---------------------------------------------------------------
        public string CreateOrganisationTestUser()
        {
            try
            {
                // Creates a sandbox organisation test user and returns the endpoint's JSON
                // unchanged. An application-only token is fetched first through request2.
                String sTestApiURL = "";
                // Create a new User (for testing)
                sTestApiURL = string.Format(baseURL + "create-test-user/organisations");

                // The create request is built first, but its header and body are added only after
                // the token has been fetched.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sTestApiURL);
                request.Method = "POST";
                request.Accept = "application/vnd.hmrc.1.0+json";
                request.ContentType = "application/json";

                //Get a token for the request...
                HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(string.Format(baseURL + "oauth/token"));
                request2.Method = "POST";
                request2.Accept = "application/vnd.hmrc.1.0+json";
                request2.ContentType = "application/json";

                var postData = JsonConvert.SerializeObject(new
                {
                    client_secret = clientSecret,
                    client_id = clientID,
                    grant_type = "client_credentials"
                });

                //make request
                var requestBytes = Encoding.UTF8.GetBytes(postData);
                var requestStream = request2.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                var response2 = (HttpWebResponse)request2.GetResponse();
                var content2 = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                response2.Close();

                JObject joe = JObject.Parse(content2);

                String sToken = joe.SelectToken("access_token").ToString();
                // Authorization goes onto the create request before its body stream is opened;
                // writing the body first would freeze the headers.
                request.Headers.Add("Authorization", "Bearer " + sToken);

                postData = JsonConvert.SerializeObject(new
                {
                    serviceNames = new string[] { "mtd-vat" }
                });

                //make request
                requestBytes = Encoding.UTF8.GetBytes(postData);
                // The body lists the services to enable for the new user as a JSON array with the
                // single value mtd-vat.
                requestStream = request.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                var response = (HttpWebResponse)request.GetResponse();
                var content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();

                return content;
            }
            catch (WebException exception)
            {
                using (WebResponse response = exception.Response)
                {
                    if (exception.Response == null)
                        return "Err:NULL - WebException response:" + Environment.NewLine + Environment.NewLine + exception.ToString();

                    // A body that is not a JSON object, such as a gateway's HTML page, leaves the code
                    // and message empty.
                    JObject joe = ParseErrorBody(new StreamReader(exception.Response.GetResponseStream()).ReadToEnd()) ?? new JObject();
                    // With an empty JObject from an unparsable body, both lookups give null and
                    // print as blank text.
                    string sCode = joe.SelectToken("code")?.ToString();
                    string sMessage = joe.SelectToken("message")?.ToString();

                    var httpResponse = (HttpWebResponse)response;
                    // Same status mapping as TestHelloApplication: 400 and 403 fall to the default
                    // case, which returns only the exception text.
                    switch (httpResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            return "Err:401 - The remote server returned an error: (401) Unauthorized." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.InternalServerError:
                            return "Err:500 - An internal HMRC error has occurred. " + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage + Environment.NewLine + "Exception = " + exception.ToString();

                        case HttpStatusCode.ServiceUnavailable:
                            return "Err:503 - Service Unavailable. The remote server returned an error: (503) Server Unavailable." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        case HttpStatusCode.NotFound:
                            return "Err:404 - The remote server returned an error: (404) Not Found." + Environment.NewLine + "Code = " + sCode + Environment.NewLine + "Message = " + sMessage;

                        default:
                            return "Err:WebException - Default:" + Environment.NewLine + Environment.NewLine + exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                return "Err:Exception - Normal:" + Environment.NewLine + Environment.NewLine + exception.ToString();
            }
        }




        //-------------------------------------------------------------------
        //-------------------------------------------------------------------
        //-------------------------------------------------------------------
        //Fraud Prevention Header Functions...

        protected virtual void Dispose(bool disposing)
        {
            // Only records that disposal has happened. The fields hold strings and flags, and the
            // device context used for scaling is released inside GetScaleFactor, so a second call
            // finds the flag already set and does nothing.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }


        //Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
        }


        //Mandatory...
        public String GetOrCreateUniqueDeviceGUID()
        {
            // Keeps the device ID in a hidden file named alroZo.DLL beside the executable. The
            // first call writes a new GUID there, and later calls, including those in later runs,
            // read the same text back, so the ID stays the same until the file is deleted.
            string sUniqueGUID = "";
            try
            {
                // StartupPath is the folder of the running executable, so the ID belongs to that
                // installation folder. Another copy of the program in a different folder gets an
                // ID of its own.
                string sRootPath = System.Windows.Forms.Application.StartupPath + @"\";

                string[] sFileGUID = Directory.GetFiles(sRootPath, "alroZo.DLL", SearchOption.TopDirectoryOnly);
                // The file's whole content is used as read, including any stray whitespace, and
                // EscapeDataString then percent-encodes whatever it holds. A new GUID in its
                // default 36-character form of hex digits and hyphens passes through unchanged.
                if (sFileGUID.Length > 0)
                    sUniqueGUID = File.ReadAllText(sFileGUID[0]);
                else
                {
                    //Create a new GUID...
                    sUniqueGUID = Guid.NewGuid().ToString();
                         
                    //Used for: Gov-Client-Device-ID
                    File.AppendAllText(sRootPath + "alroZo.DLL", sUniqueGUID);
                    // The file is hidden after writing. If the folder is not writable, the catch
                    // logs the error and the header value is empty, and the next call tries to
                    // create the file again.
                    File.SetAttributes(sRootPath + "alroZo.DLL", FileAttributes.Hidden);
                }
            }
            catch (Exception ex)
            {
                // Every builder's catch follows this pattern: count the failure in iNumHeaderErrs,
                // then append a line with local time, method name and message to the temp error
                // log. Path.GetTempPath already ends with a separator, so the path holds a doubled
                // backslash, which Windows file paths accept.
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetOrCreateUniqueDeviceGUID: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            // The log line and the return value use the same escaped text, so the TxM log shows
            // exactly what was sent.
            logTxMHeadersText += "Gov-Client-Device-ID: " + System.Uri.EscapeDataString(sUniqueGUID) + Environment.NewLine;

            return System.Uri.EscapeDataString(sUniqueGUID);
        }

        //Mandatory...
        public string GetWindowsUsernameAndDomain()
        {
            string sUserDetails = "";

            //Windows User ID
            try
            {
                // The identity comes back as a domain or machine name, a backslash and the account
                // name. For a local account, the part before the backslash is the computer name.
                sUserDetails = "os=" + System.Uri.EscapeDataString((WindowsIdentity.GetCurrent().Name));            //DOMAIN%5cuser  %5c=="\"
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetWindowsUsernameAndDomain: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            // The accounts login is appended as my-vendor=, escaped, so "sales clerk" becomes
            // my-vendor=sales%20clerk. If the Windows lookup failed, the value begins with
            // "&my-vendor=" because nothing precedes it.
            if (sAccountsLoggedInUsername != "")
            {
                sUserDetails += "&my-vendor=" + System.Uri.EscapeDataString((sAccountsLoggedInUsername));
            }

            logTxMHeadersText += "Gov-Client-User-IDs: " + sUserDetails + Environment.NewLine;
            return sUserDetails;
        }

        //Mandatory...
        public string GetLocalIPTimeStamp()
        {
            // Uses UTC time with milliseconds. T and Z are not custom format specifiers and are
            // copied literally, so the text has the shape yyyy-MM-ddTHH:mm:ss.fffZ filled with the
            // current instant.
            string sLocalIPTimeStamp = "";
            try
            {
                //Gov-Client-Local-IPs-Timestamp=2017-08-09T16:30:47.000Z
                sLocalIPTimeStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");            //Current date and time in UTC ("Z")
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetLocalIPTimeStamp: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-Local-IPs-Timestamp: " + sLocalIPTimeStamp + Environment.NewLine;
            return sLocalIPTimeStamp;
        }
        
        //Mandatory...        
        public string GetUTCTimeZone()     //Gov-Client-Timezone => UTC+08:00
        {
            string sUTCTime = "";
            try
            {
                // Uses the offset for the current moment, so daylight saving is included. Duration
                // strips the sign, which is then added separately. An offset of minus three and a
                // half hours gives UTC-03:30, plus five and a half hours gives UTC+05:30, and zero
                // gives UTC+00:00.
                TimeSpan localZone = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                sUTCTime = "UTC" + (localZone < TimeSpan.Zero ? "-" : "+") + localZone.Duration().Hours.ToString("00") + ":" + (localZone.Duration().Minutes.ToString("00"));
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetUTCTimeZone: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-Timezone: " + sUTCTime + Environment.NewLine;
            return sUTCTime;
        }

        //Mandatory...
        public string GetLocalIPAddresses()
        {
            //Gov-Client-Local-IPs => 192.168.254.100

            //Gets the PC's LAN IP address...

            string sLocalIp = "";
            try
            {
                // A UDP socket's Connect only records a default destination and sends nothing, but
                // it makes the operating system choose a route and bind a local IPv4 address. The
                // single address returned is that of the interface that would carry outbound
                // traffic. Without a usable IPv4 route, Connect throws and the value stays empty.
                using (Socket socker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socker.Connect("8.8.8.8", 65530);
                    // An IPv4 address is digits and dots, which EscapeDataString leaves unchanged,
                    // so the escape has no visible effect here.
                    sLocalIp = System.Uri.EscapeDataString(((IPEndPoint)socker.LocalEndPoint).Address.ToString());
                }
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetLocalIPAddresses: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-Local-IPs: " + sLocalIp + Environment.NewLine;
            return sLocalIp;
        }

        //Mandatory...2+
        public string GetMacAddresses()
        {
            string sMacAddress = "";
            try
            {
                // Only adapters that are up and have a non-empty physical address are included;
                // loopback has none and drops out. Entries are joined with commas in the order the
                // adapters are listed.
                foreach (NetworkInterface oNetworkAdapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (oNetworkAdapter.OperationalStatus == OperationalStatus.Up)
                    {
                        var tmpMacAddress = oNetworkAdapter.GetPhysicalAddress().ToString();
                        if (tmpMacAddress != "")
                        {
                            if(sMacAddress != "")
                                sMacAddress += ",";
                            // PhysicalAddress.ToString gives hex digits without separators. The
                            // first twelve are cut into six pairs, joined with colons and escaped,
                            // so AABBCCDDEEFF becomes AA%3ABB%3ACC%3ADD%3AEE%3AFF. A shorter
                            // address makes Substring throw, and the catch keeps the entries
                            // gathered so far. A longer one keeps only its first six bytes.
                            sMacAddress += System.Uri.EscapeDataString(string.Join(":", Enumerable.Range(0, 6).Select(i => tmpMacAddress.Substring(i * 2, 2))));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetMacAddresses: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-MAC-Addresses: " + sMacAddress + Environment.NewLine;
            return sMacAddress;
        }

        /// <summary>
        /// Estimates display scaling from the desktop device context in two ways. It returns the
        /// first estimate above 1, or else 1, so the result is never below 1. GetScreenDetails and
        /// GetWindowSize multiply logical sizes by it to report physical pixels.
        /// </summary>
        public float GetScaleFactor()
        {
            // gets the current scale factor

            float processVerticalScaleFactor = 1f;
            float processHorizontalScaleFactor = 1f;

            try
            {
                // Disposing the Graphics also releases the device context if GetDeviceCaps throws.
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Graphics.FromHwnd with a zero handle covers the whole desktop. GetHdc locks
                    // the Graphics to its native device context until ReleaseHdc is called.
                    IntPtr desktop = g.GetHdc();

                    // When the desktop is scaled, VERTRES can report a smaller height than
                    // DESKTOPVERTRES: 1080 over 864 gives 1.25. The second estimate divides
                    // LOGPIXELSY by 96 in the same way: 120 / 96 = 1.25.
                    int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
                    int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);

                    processVerticalScaleFactor = (float)PhysicalScreenHeight / (float)LogicalScreenHeight;
                    processHorizontalScaleFactor = ((float)GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSY) / 96);
                    // ReleaseHdc pairs with GetHdc and must come before the Graphics is disposed
                    // by the using block.
                    g.ReleaseHdc();
                }
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetScaleFactor: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            // The height ratio wins whenever it exceeds 1. The dots-per-inch ratio is used only
            // when the first is 1 or less, and any value below 1 from either is ignored.
            if (processVerticalScaleFactor > 1)
            {
                return processVerticalScaleFactor;
            }
            if (processHorizontalScaleFactor > 1)
            {
                return processHorizontalScaleFactor;
            }

            return 1;
        }

        //Mandatory...1+
        public String GetScreenDetails()
        {
            string sScreenDetails = "";
            // The factor is read once and applied to every monitor, so a setup with different
            // scaling per screen reports all screens with the single desktop-wide factor.
            float fScaleFactor = GetScaleFactor();
            try
            {
                foreach (Screen oMonitorDetail in Screen.AllScreens)
                {
                    if (sScreenDetails != "")
                        sScreenDetails += ",";
                    // Invariant culture keeps the decimal point a dot. A 1536 x 864 screen at
                    // factor 1.25 and 32 bits per pixel gives
                    // width=1920&height=1080&scaling-factor=1.25&colour-depth=32. Further screens
                    // follow after commas, in Screen.AllScreens order.
                    sScreenDetails += "width=" + (oMonitorDetail.Bounds.Width * fScaleFactor).ToString(CultureInfo.InvariantCulture) + "&height=" + (oMonitorDetail.Bounds.Height * fScaleFactor).ToString(CultureInfo.InvariantCulture) + "&scaling-factor=" + fScaleFactor.ToString(CultureInfo.InvariantCulture) + "&colour-depth=" + oMonitorDetail.BitsPerPixel;
                }
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetScreenDetails: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-Screens: " + sScreenDetails + Environment.NewLine;
            return sScreenDetails;
        }

        //Mandatory...
        public string GetWindowSize() //"?width="+nForm.Width.ToString+"&height="+nForm.Height.ToString
        {
            string sWindowSize = "";
            // The scale factor is read on every call, even when the caller's own values are used,
            // so its failures still count in iNumHeaderErrs. There are three outcomes: no width
            // leaves the value empty, "@@@" measures the primary screen, and any other width is
            // used as given.
            float fScaleFactor = GetScaleFactor();

            //Potential improvement (if needed), this could be parsed by the calling accounts software (instead of abusing the accts SW object/namespace/code).

            if (sAccountsFormWindowWidth != "")
            {
                if (sAccountsFormWindowWidth == "@@@")
                {
                    try
                    {
                        // The primary screen's bounds are logical, so multiplying by the factor
                        // gives physical pixels: 1536 x 864 at 1.25 gives width=1920&height=1080.
                        sWindowSize = "width=" + (Screen.PrimaryScreen.Bounds.Width * fScaleFactor).ToString() + "&height=" + (Screen.PrimaryScreen.Bounds.Height * fScaleFactor).ToString();
                    }
                    catch (Exception ex)
                    {
                        iNumHeaderErrs++;
                        string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                        string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetWindowSize: " + ex.Message + Environment.NewLine;
                        File.AppendAllText(sPathAndLogFile, sLogText);
                    }
                }
                else
                {
                    // The caller's text is used as given, unescaped and unscaled, so "1024" and
                    // "768" give width=1024&height=768, and an empty height gives a trailing
                    // height= with no value.
                    sWindowSize = "width=" + sAccountsFormWindowWidth + "&height=" + sAccountsFormWindowHeight;
                }
            }

            logTxMHeadersText += "Gov-Client-Window-Size: " + sWindowSize + Environment.NewLine;
            return sWindowSize;
        }

        //Mandatory...
        public String GetOSAndPCDetails()
        {
            String result = "";
            try
            {
                string sOsFamily = "Windows";

                //----
                string sOsVersion = "";
                string sDevOEM = "";       //Mandatory
                string sDevModel = "";
                // WMI returns the operating system caption, such as "Microsoft Windows 10 Pro".
                // The next lines strip both words and trim the result, leaving "10 Pro", which
                // escapes to 10%20Pro. If no caption is returned, the version stays empty.
                object propValue = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                if (propValue != null)
                {
                    sOsVersion = propValue.ToString();
                    //"Microsoft Windows 8.1 Pro"
                }
                sOsVersion = sOsVersion.Replace("Microsoft", "");
                sOsVersion = sOsVersion.Replace("Windows", "");
                sOsVersion = sOsVersion.Trim();
                sOsVersion = System.Uri.EscapeDataString(sOsVersion);

                //----
                ManagementClass cls = new ManagementClass("Win32_ComputerSystem");
                // The loops keep the last instance's Manufacturer and Model; normally there is a
                // single computer-system instance. A null property makes ToString throw, and the
                // catch then discards all four fields, leaving the whole header value empty.
                if (cls.GetInstances().Count > 0)
                {
                    foreach (ManagementObject obj in cls.GetInstances())
                    {
                        sDevOEM = obj["Manufacturer"].ToString();
                    }
                    foreach (ManagementObject obj in cls.GetInstances())
                    {
                        sDevModel = obj["Model"].ToString();
                    }
                }

                sDevOEM = System.Uri.EscapeDataString(sDevOEM);

                //----
                sDevModel = System.Uri.EscapeDataString(sDevModel);

                // Values are escaped but keys are not, giving
                // os-family=Windows&os-version=10%20Pro&device-manufacturer=...&device-model=....
                // os-family is fixed text, not read from the system.
                result = "os-family=" + sOsFamily + "&os-version=" + sOsVersion + "&device-manufacturer=" + sDevOEM + "&device-model=" + sDevModel;

            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetOSAndPCDetails: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            logTxMHeadersText += "Gov-Client-User-Agent: " + result + Environment.NewLine;
            return result;
        }

        public String GetMultiFactor()
        {
            //Gov-Client-Multi-Factor => type=OTAC&timestamp=2017-08-09T16:30:47.000Z&unique-reference=HW36NTMXKYhbs78xxxRCQammYH

            //WE ARE NOT USING the multi-factor headers ==> Auth...so return just NOTHING for the uri...
            logTxMHeadersText += "Gov-Client-Multi-Factor: " + Environment.NewLine;
            return "";            //Empty for now...Not used...
        }

        //Mandatory...
        public String GetVendorVersion()
        {
            String result = "";
            String sOurAppVersion = "";

            try
            {
                // GetCallingAssembly is the assembly of the method that called GetVendorVersion.
                // When a request method here builds the header, that is this class's assembly;
                // when the host calls this method directly, it is the host's. new Version throws
                // for a product version it cannot parse, such as one with text after the numbers,
                // and the DLL part is then left out.
                sOurAppVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion).ToString();
            }
            catch (Exception ex)
            {
                // Cleared so that a failure leaves only the accounts part, if one was provided.
                sOurAppVersion = "";
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetVendorVersion: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }

            if (sAccountsVersionNumber != "")
            {
                //Format: "64bit" ==> "CORE-desktop-frontend=64bit"
                result = System.Uri.EscapeDataString((bIsSNiP ? "CORE-desktop-frontend" : "ADVANCED-desktop-frontend")) + "=" + System.Uri.EscapeDataString(sAccountsVersionNumber);
                if (sOurAppVersion != "")
                {
                    //Format: & UriSeperator
                    result += "&";
                }
            }

            if (sOurAppVersion != "")
            {
                //Format: "1.0.0.1" ==> "pelsaRia-interop-dll=1.0.0.1"
                result += System.Uri.EscapeDataString("pelsaRia-interop-dll") + "=" + System.Uri.EscapeDataString(sOurAppVersion);
            }

            logTxMHeadersText += "Gov-Vendor-Version: " + result + Environment.NewLine;
            return result;
        }

        //Mandatory...
        public String GetVendorProductName()
        {
            /*Gov-Vendor-Product-Name => SNiP%20for%20Windows*/
            String sVendorProductCaption = "";
            // The caption is chosen by bIsSNiP and escaped, so its spaces become %20. This builder
            // has no try because it reads nothing from the system.
            if (bIsSNiP)
            {
                sVendorProductCaption = System.Uri.EscapeDataString(("SNiP for Windows"));
            }
            else
            {
                sVendorProductCaption = System.Uri.EscapeDataString(("Chancellor for Windows"));
            }

            logTxMHeadersText += "Gov-Vendor-Product-Name: " + sVendorProductCaption + Environment.NewLine;
            return sVendorProductCaption;
        }

        //Licence IDs are optional...but they want them???
        public String GetLicenseID()
        {
            /*Gov-Vendor-License-IDs => ChancellorSerial%3d123456789schemeVersion%3d2*/
            String result = "";

            // An empty serial leaves the value empty. Otherwise the serial itself is never sent:
            // its SHA-256 hex digest goes under a label chosen by bIsSNiP, with the label's spaces
            // escaped as %20.
            if (sAccountsSerialNumber != "")
            {
                try
                {
                    result = System.Uri.EscapeDataString((bIsSNiP ? "SNiP Serial Number" : "Chancellor Serial Number")) + "=" + System.Uri.EscapeDataString(CreateSHA256_hash(sAccountsSerialNumber));
                }
                catch (Exception ex)
                {
                    iNumHeaderErrs++;
                    string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                    string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " GetLicenseID: " + ex.Message + Environment.NewLine;
                    File.AppendAllText(sPathAndLogFile, sLogText);
                }
            }

            logTxMHeadersText += "Gov-Vendor-License-IDs: " + result + Environment.NewLine;
            return result;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and writes each of the 32 result bytes as two
        /// lowercase hex digits, so the result is always 64 characters long; a byte of value 10
        /// becomes 0a.
        /// </summary>
        private static string CreateSHA256_hash(string sOrigString)
        {
            //CREATE A SHA256 HASH ==> http://www.top-password.com/blog/hmrc-mandated-vat-licence-key-hash/
            StringBuilder Sb = new StringBuilder();
            using (SHA256 hash = SHA256.Create())
            {
                Encoding enc = Encoding.UTF8;
                Byte[] result = hash.ComputeHash(enc.GetBytes(sOrigString));

                // "x2" pads each byte to two digits, so small values keep their leading zero and
                // every byte contributes exactly two characters.
                foreach (Byte b in result)
                    Sb.Append(b.ToString("x2"));
            }
            return Sb.ToString();
        }

        private void CreateTxMLogFile(string APICalled = "")
        {
            // Writes logTxMHeadersText to TxM32-<APICalled>.log beside the executable, replacing
            // any earlier copy, and then hides the file. An empty APICalled gives TxM32-.log.
            String sRootPath = System.Windows.Forms.Application.StartupPath + @"\";

            try
            {
                string txmLogFileFQN = sRootPath + String.Format(logTxMFilename + "-{0}.log", APICalled);
                // The old file is deleted first because File.CreateText throws on an existing
                // hidden file, and every earlier copy is hidden by the SetAttributes call below.
                // File.Delete does nothing when the file is absent.
                if(Directory.Exists(Path.GetDirectoryName(txmLogFileFQN)))
                    File.Delete(txmLogFileFQN);
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " CreateTxMLogFile-1: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }


            try
            {
                // A failure in either step counts in iNumHeaderErrs but does not stop the request
                // that follows. The log is written before that request, so it records what was
                // prepared even if sending then fails.
                using (TextWriter writ = File.CreateText(sRootPath + String.Format(logTxMFilename + "-{0}.log", APICalled)))
                {
                    writ.Write(logTxMHeadersText);
                }
                // Hidden is set only after the text is written, which is why the next call has to
                // delete the file before creating it again.
                File.SetAttributes(sRootPath + String.Format(logTxMFilename + "-{0}.log", APICalled), FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                iNumHeaderErrs++;
                string sPathAndLogFile = Path.GetTempPath() + "\\" + raltaZoErrorLogFile;
                string sLogText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " CreateTxMLogFile-2: " + ex.Message + Environment.NewLine;
                File.AppendAllText(sPathAndLogFile, sLogText);
            }
        }
    }
}
