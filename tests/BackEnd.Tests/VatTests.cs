/*
 * Drives clsMTDForVATAPI in sandbox mode through HMRC's VAT sign-in, token, obligation, return,
 * liability, payment, fraud-prevention header and test-user calls. To sign in, the client opens a
 * URL in the browser found on PATH; that browser writes the URL to last.url and the page to
 * last.html in its folder, and BrowserSignIn reads the authorisation code back from the page.
 * Tokens exchanges that code for JSON tokens, and NewVrn creates a new organisation test user, so
 * a test gets a VRN with no returns on it. Replies are JSON on success or text starting
 * "Err:<status> [<method name>]" followed by the service's code and message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using selvaLia;
using Xunit;

namespace BackEnd.Tests
{
    // Calls clsMTDForVATAPI in sandbox mode against the HMRC VAT API stand-in (App.config:
    // SandboxBaseURL), signing in through the stand-in browser that test.sh puts on PATH.
    public class VatTests
    {
        /// <summary>
        /// Falls back to a relative "browser" folder when BACKEND_BROWSER is unset.
        /// </summary>
        static readonly string sBrowser = Environment.GetEnvironmentVariable("BACKEND_BROWSER") ?? "browser";

        /// <summary>
        /// Test mode with SNiP off selects the CFW sandbox client id, which the expected sign-in
        /// URL carries.
        /// </summary>
        static clsMTDForVATAPI NewVat()
        {
            clsMTDForVATAPI oVat = new clsMTDForVATAPI();
            oVat.SetIsTestMode(true);
            oVat.SetIsSNiP(false);
            return oVat;
        }

        // Opens the sign-in page in the stand-in browser; returns the URL it got and the code on the page.
        static string[] BrowserSignIn(clsMTDForVATAPI oVat, enumAuthorisationRequest eRequest)
        {
            // Deleting the old page first means the wait below ends only when this sign-in's page
            // has been written, not on one left by an earlier sign-in.
            File.Delete(Path.Combine(sBrowser, "last.html"));
            oVat.LoadBrowserForHMRCLoginToProvideAuthorisationCodeReadyToCopyAndPaste(eRequest);
            // Polls every 100 ms for up to 30 seconds, because the browser is a separate process
            // and may not have written its files when the call returns.
            Stopwatch oWatch = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(sBrowser, "last.html")) && oWatch.Elapsed.TotalSeconds < 30)
                Thread.Sleep(100);
            string sPage = File.ReadAllText(Path.Combine(sBrowser, "last.html"));
            // The code is taken from the element with id authorisation-code; a page without it
            // gives an empty string.
            return new[] { File.ReadAllText(Path.Combine(sBrowser, "last.url")).Trim(), Regex.Match(sPage, "id=\"authorisation-code\">([^<]+)<").Groups[1].Value };
        }

        static JObject Tokens(clsMTDForVATAPI oVat, enumAuthorisationRequest eRequest)
        {
            // Element 1 of BrowserSignIn's result is the code shown on the page.
            string sResult = oVat.ApplyAuthorisationCodeToGetTokens(BrowserSignIn(oVat, eRequest)[1]);
            Assert.DoesNotContain("Err:", sResult);
            return JObject.Parse(sResult);
        }

        static string NewVrn()
        {
            // Each call creates a new test user, so VRNs from two calls differ and one test's
            // returns never meet another's.
            return (string)JObject.Parse(NewVat().CreateOrganisationTestUser())["vrn"];
        }

        static string Submit(clsMTDForVATAPI oVat, string sToken, string sVrn, string sPeriodKey, decimal dTotalVatDue)
        {
            // The figures are fixed apart from total VAT due. The first two, 1000 and 50, sum to
            // 1050, and 1050 less the 400 that follows gives the 650 after it. A totalVatDue other
            // than 1050 breaks both sums, which is why 999 draws errors on both /totalVatDue and
            // /netVatDue.
            return oVat.SubmitVATReturnForPeriodAPI(sToken, sVrn, sPeriodKey, 1000m, 50m, dTotalVatDue, 400m, 650m, 5000m, 2000m, 0m, 0m, true);
        }

        [Fact]
        public void TestInteropLinkToDllOk_ReportsModeAndClient()
        {
            clsMTDForVATAPI oVat = new clsMTDForVATAPI();
            oVat.SetIsTestMode(true);
            oVat.SetIsSNiP(true);
            // The client id follows both switches: SNiP chooses SFW over CFW, and test mode
            // chooses SANDBOX over LIVE.
            Assert.Equal("IsSNiP: True" + Environment.NewLine + "IsTestMode: True" + Environment.NewLine + "ClientID: YOUR_SFW_SANDBOX_CLIENT_ID", oVat.TestInteropLinkToDllOk());
            oVat.SetIsSNiP(false);
            Assert.EndsWith("ClientID: YOUR_CFW_SANDBOX_CLIENT_ID", oVat.TestInteropLinkToDllOk());
            oVat.SetIsTestMode(false);
            oVat.SetIsSNiP(false);
            Assert.Equal("IsSNiP: False" + Environment.NewLine + "IsTestMode: False" + Environment.NewLine + "ClientID: YOUR_CFW_LIVE_CLIENT_ID", oVat.TestInteropLinkToDllOk());
            oVat.SetIsSNiP(true);
            Assert.EndsWith("ClientID: YOUR_SFW_LIVE_CLIENT_ID", oVat.TestInteropLinkToDllOk());
        }

        [Fact]
        public void LoadBrowser_OpensSignInForViewAndChange()
        {
            clsMTDForVATAPI oVat = NewVat();
            string[] sView = BrowserSignIn(oVat, enumAuthorisationRequest.View);
            // View asks for read:vat and Change for write:vat. The out-of-band redirect URI means
            // the code is shown on the page for copying rather than sent to a callback.
            Assert.Equal("https://localhost:5443/oauth/authorize?response_type=code&client_id=YOUR_CFW_SANDBOX_CLIENT_ID&scope=read:vat&redirect_uri=urn:ietf:wg:oauth:2.0:oob", sView[0]);
            // Each sign-in yields a new 32-character hex code, so View and Change get different
            // codes.
            Assert.Matches("^[0-9a-f]{32}$", sView[1]);
            string[] sChange = BrowserSignIn(oVat, enumAuthorisationRequest.Change);
            Assert.Contains("scope=write:vat", sChange[0]);
            Assert.NotEqual(sView[1], sChange[1]);
        }

        [Fact]
        public void ApplyAuthorisationCodeToGetTokens_GivesUserTokens()
        {
            JObject oTokens = Tokens(NewVat(), enumAuthorisationRequest.View);
            Assert.Equal("read:vat", (string)oTokens["scope"]);
            // Access tokens last 14400 seconds, that is four hours.
            Assert.Equal(14400, (int)oTokens["expires_in"]);
            Assert.Equal("bearer", (string)oTokens["token_type"]);
            Assert.NotNull((string)oTokens["refresh_token"]);
        }

        [Fact]
        public void UseRefreshToken_GivesNewTokensOnce()
        {
            clsMTDForVATAPI oVat = NewVat();
            JObject oTokens = Tokens(oVat, enumAuthorisationRequest.Change);
            JObject oNew = JObject.Parse(oVat.UseRefreshTokenToGetNewAccessAndRefreshTokens((string)oTokens["refresh_token"]));
            Assert.NotEqual((string)oTokens["access_token"], (string)oNew["access_token"]);
            Assert.Equal("write:vat", (string)oNew["scope"]);
            // A real obligations call shows that the new access token works.
            Assert.DoesNotContain("Err:", oVat.RetrieveVATObligationsAPI((string)oNew["access_token"], NewVrn(), "2026-01-01", "2026-03-31", ""));

            // A refresh token is single use: presenting the original again after it has been
            // exchanged gives invalid_grant.
            string sAgain = oVat.UseRefreshTokenToGetNewAccessAndRefreshTokens((string)oTokens["refresh_token"]);
            Assert.StartsWith("Err:400 [UseRefreshTokenToGetNewAccessAndRefreshTokens]", sAgain);
            Assert.Contains("Code = invalid_grant", sAgain);
        }

        [Fact]
        public void RetrieveVATObligationsAPI_QuartersWithAndWithoutStatus()
        {
            clsMTDForVATAPI oVat = NewVat();
            string sToken = (string)Tokens(oVat, enumAuthorisationRequest.View)["access_token"];
            // February 1 to July 15 touches three calendar quarters, each returned whole with its
            // own key: 26A1 for Jan to Mar, 26A2 for Apr to Jun and 26A3 for Jul to Sep. Each is
            // due one month and seven days after the quarter ends, so 30 Jun gives 7 Aug.
            JArray oAll = (JArray)JObject.Parse(oVat.RetrieveVATObligationsAPI(sToken, NewVrn(), "2026-02-01", "2026-07-15", ""))["obligations"];
            Assert.Equal(new[] { "26A1", "26A2", "26A3" }, oAll.Select(o => (string)o["periodKey"]));
            Assert.Equal("2026-04-01", (string)oAll[1]["start"]);
            Assert.Equal("2026-06-30", (string)oAll[1]["end"]);
            Assert.Equal("2026-08-07", (string)oAll[1]["due"]);
            // Every obligation of a new user is open.
            Assert.All(oAll, o => Assert.Equal("O", (string)o["status"]));

            // Filtering a new VRN on fulfilled (F) gives an empty list, not an error.
            Assert.Empty((JArray)JObject.Parse(oVat.RetrieveVATObligationsAPI(sToken, NewVrn(), "2026-02-01", "2026-07-15", "F"))["obligations"]);
        }

        [Fact]
        public void SubmitVATReturn_ThenViewLiabilitiesAndPayments()
        {
            clsMTDForVATAPI oVat = NewVat();
            string sToken = (string)Tokens(oVat, enumAuthorisationRequest.Change)["access_token"];
            string sVrn = NewVrn();

            JObject oReceipt = JObject.Parse(Submit(oVat, sToken, sVrn, "26A1", 1050m));
            // formBundleNumber is expected to be exactly 12 digits.
            Assert.Matches("^[0-9]{12}$", (string)oReceipt["formBundleNumber"]);
            Assert.NotNull((string)oReceipt["processingDate"]);

            JObject oReturn = JObject.Parse(oVat.ViewVATReturnAPI(sToken, sVrn, "26A1"));
            Assert.Equal(1050m, (decimal)oReturn["totalVatDue"]);
            Assert.Equal(650m, (decimal)oReturn["netVatDue"]);
            Assert.Equal(5000m, (decimal)oReturn["totalValueSalesExVAT"]);

            // After the return, 26A1 is the only fulfilled obligation in the year, and its
            // received date is the local date of submission.
            JObject oFulfilled = (JObject)JObject.Parse(oVat.RetrieveVATObligationsAPI(sToken, sVrn, "2026-01-01", "2026-12-31", "F"))["obligations"].Single();
            Assert.Equal("26A1", (string)oFulfilled["periodKey"]);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string)oFulfilled["received"]);

            // The liability carries the net 650 from the return and the same due date as the 26A1
            // obligation, 7 May.
            JObject oLiability = (JObject)JObject.Parse(oVat.RetrieveVATLiabilitiesAPI(sToken, sVrn, "2026-01-01", "2026-12-31"))["liabilities"].Single();
            Assert.Equal("2026-01-01", (string)oLiability["taxPeriod"]["from"]);
            Assert.Equal(650m, (decimal)oLiability["originalAmount"]);
            Assert.Equal("2026-05-07", (string)oLiability["due"]);

            // The payment of 650 is recorded as received on that due date.
            JObject oPayment = (JObject)JObject.Parse(oVat.RetrieveVATPaymentsAPI(sToken, sVrn, "2026-01-01", "2026-12-31"))["payments"].Single();
            Assert.Equal(650m, (decimal)oPayment["amount"]);
            Assert.Equal("2026-05-07", (string)oPayment["received"]);
        }

        [Fact]
        public void FraudPreventionHeaders_ValidateWithNewTestAPI_GivesFeedbackAndLog()
        {
            clsMTDForVATAPI oVat = NewVat();
            // These values feed the fraud-prevention headers, and the feedback shows them: the
            // username appears URL-encoded as my-vendor=till%20user, the window size as width and
            // height, and the version number in Gov-Vendor-Version.
            oVat.ProvideAccountsUsernameForFraudPreventionTransactionMonitoring("till user");
            oVat.ProvideAccountsFormWindowSize("1024", "768");
            oVat.ProvideAccountsVersionNumber("64bit");
            oVat.ProvideAccountsSerialNumber("123456789");

            string sResult = oVat.FraudPreventionHeaders_ValidateWithNewTestAPI(true);
            Assert.StartsWith("ZENTRIX TEST FEEDBACK:", sResult);
            Assert.Contains("HMRC TEST API Feedback:", sResult);
            Assert.Contains("Gov-Client-Window-Size: width=1024&height=768", sResult);
            Assert.Contains("Gov-Client-User-IDs: os=", sResult);
            Assert.Contains("&my-vendor=till%20user", sResult);
            Assert.Contains("Gov-Vendor-Version: ADVANCED-desktop-frontend=64bit&pelsaRia-interop-dll=1.0.0", sResult);
            Assert.Contains("Gov-Vendor-License-IDs: Chancellor%20Serial%20Number=15e2b0d3c33891ebb0f1ef609ec419420c20e320ce94c65fbc8c3312448eb225", sResult);
            Assert.Contains("Gov-Client-Screens: width=1280&height=1024&scaling-factor=1&colour-depth=32", sResult);
            // Mono has no WMI, so the user agent header stays empty and the stand-in says so.
            Assert.Contains("ZENTRIX TEST FEEDBACK: 1 x Trapped Exceptions", sResult);
            Assert.Contains("{\"code\":\"INVALID_HEADERS\",\"message\":\"At least 1 header is invalid\",\"errors\":[{\"code\":\"EMPTY_HEADER\",\"message\":\"Header Gov-Client-User-Agent is empty\",\"headers\":[\"Gov-Client-User-Agent\"]}]}", sResult);

            // The headers are also written to TxM32-testing.log in the application's startup
            // folder, beginning with the connection method.
            string sLog = File.ReadAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "TxM32-testing.log"));
            Assert.StartsWith("Gov-Client-Connection-Method: DESKTOP_APP_DIRECT", sLog);
            Assert.Contains("Gov-Client-Window-Size: width=1024&height=768", sLog);
        }

        [Fact]
        public void CreateOrganisationTestUser_GivesNewVrn()
        {
            JObject oUser = JObject.Parse(NewVat().CreateOrganisationTestUser());
            Assert.Matches("^[0-9]{9}$", (string)oUser["vrn"]);
            Assert.NotNull((string)oUser["organisationDetails"]["name"]);
            // A second call creates another user with a different VRN.
            Assert.NotEqual((string)oUser["vrn"], NewVrn());
        }

        [Fact]
        public void TestHelloWorldAndApplication()
        {
            // Each call uses its own client; both test endpoints answer with a message field.
            Assert.Equal("Hello World", (string)JObject.Parse(NewVat().TestHelloWorld())["message"]);
            Assert.Equal("Hello Application", (string)JObject.Parse(NewVat().TestHelloApplication())["message"]);
        }

        [Fact]
        public void Errors()
        {
            clsMTDForVATAPI oVat = NewVat();
            string sToken = (string)Tokens(oVat, enumAuthorisationRequest.Change)["access_token"];
            string sVrn = NewVrn();

            // A five-digit VRN is refused with VRN_INVALID, and the error text ends with the
            // service's code and message on separate lines.
            string sResult = oVat.RetrieveVATObligationsAPI(sToken, "12345", "2026-01-01", "2026-03-31", "");
            Assert.StartsWith("Err:400 [RetrieveVATObligationsAPI]", sResult);
            Assert.EndsWith("Code = VRN_INVALID" + Environment.NewLine + "Message = The provided VRN is invalid", sResult);
            // Dates must be real dates in yyyy-MM-dd form and the from date must not come after
            // the to date. Status X is refused, while F and an empty status are accepted.
            Assert.Contains("Code = INVALID_DATE_FROM", oVat.RetrieveVATObligationsAPI(sToken, sVrn, "01/01/2026", "2026-03-31", ""));
            Assert.Contains("Code = INVALID_DATE_TO", oVat.RetrieveVATObligationsAPI(sToken, sVrn, "2026-01-01", "2026-13-01", ""));
            Assert.Contains("Code = INVALID_DATE_RANGE", oVat.RetrieveVATObligationsAPI(sToken, sVrn, "2026-03-31", "2026-01-01", ""));
            Assert.Contains("Code = INVALID_STATUS", oVat.RetrieveVATObligationsAPI(sToken, sVrn, "2026-01-01", "2026-03-31", "X"));
            // An empty VRN leaves a path the service does not serve, and its 404 body is plain text.
            Assert.StartsWith("Err:404 [RetrieveVATObligationsAPI] - The remote server returned an error: (404) Not Found...", oVat.RetrieveVATObligationsAPI(sToken, "", "2026-01-01", "2026-03-31", ""));

            // 999 breaks the sums described at Submit, so the service's INVALID_REQUEST names both
            // fields.
            sResult = Submit(oVat, sToken, sVrn, "26A2", 999m);
            Assert.StartsWith("Err:400 [SubmitVATReturnForPeriodAPI]", sResult);
            Assert.Contains("Code = INVALID_REQUEST", sResult);
            Assert.Contains("\"path\":\"/totalVatDue\"", sResult);
            Assert.Contains("\"path\":\"/netVatDue\"", sResult);

            // The first return for 26A2 is accepted; a second return for the same period is
            // refused with 403 DUPLICATE_SUBMISSION.
            Assert.DoesNotContain("Err:", Submit(oVat, sToken, sVrn, "26A2", 1050m));
            sResult = Submit(oVat, sToken, sVrn, "26A2", 1050m);
            Assert.StartsWith("Err:403 [SubmitVATReturnForPeriodAPI]", sResult);
            Assert.Contains("Code = DUPLICATE_SUBMISSION", sResult);

            // 26A3 has no return yet, so viewing it gives 404 NOT_FOUND.
            sResult = oVat.ViewVATReturnAPI(sToken, sVrn, "26A3");
            Assert.StartsWith("Err:404 [ViewVATReturnAPI]", sResult);
            Assert.Contains("Code = NOT_FOUND", sResult);

            // A token the service never issued gives 401 INVALID_CREDENTIALS.
            sResult = oVat.RetrieveVATLiabilitiesAPI("never-issued", sVrn, "2026-01-01", "2026-12-31");
            Assert.StartsWith("Err:401 [RetrieveVATLiabilitiesAPI]", sResult);
            Assert.Contains("Code = INVALID_CREDENTIALS", sResult);

            // Authorisation codes are single use like refresh tokens: exchanging the same code a
            // second time gives invalid_grant.
            string sCode = BrowserSignIn(oVat, enumAuthorisationRequest.View)[1];
            Assert.DoesNotContain("Err:", oVat.ApplyAuthorisationCodeToGetTokens(sCode));
            sResult = oVat.ApplyAuthorisationCodeToGetTokens(sCode);
            Assert.StartsWith("Err:400 [ApplyAuthorisationCodeToGetTokens]", sResult);
            Assert.Contains("Code = invalid_grant", sResult);

            // Without SetIsSNiP the client id and secret stay empty.
            clsMTDForVATAPI oNoClient = new clsMTDForVATAPI();
            oNoClient.SetIsTestMode(true);
            // The code comes from oVat's sign-in, but a client with no client credentials makes
            // the exchange, so the service refuses the client with invalid_client rather than
            // refusing the code.
            sResult = oNoClient.ApplyAuthorisationCodeToGetTokens(BrowserSignIn(oVat, enumAuthorisationRequest.View)[1]);
            Assert.StartsWith("Err:401 [ApplyAuthorisationCodeToGetTokens]", sResult);
            Assert.Contains("Code = invalid_client", sResult);
        }
    }
}
