/*
 * Drives clsPaymentSenseAPI through the card-terminal cloud's terminal list, status, transaction,
 * signature, report and error paths. Every call returns a string: JSON on success, or text
 * starting "Err:" that carries either a local check's message or the HTTP status and the service's
 * message. NewHost points a client at localhost:5443 with the test key, StartSale opens a sale and
 * returns its id, and Field reads one value after checking that no error came back. The terminal
 * refuses a new sale while one is open, so each test takes its sale to cancelled, successful or
 * declined before it ends; otherwise later tests would find the terminal busy.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using peldaNo;
using Xunit;

namespace BackEnd.Tests
{
    // Calls clsPaymentSenseAPI against the card-terminal cloud stand-in. Each test leaves the
    // terminal without an unfinished transaction.
    public class PaymentTests
    {
        /// <summary>
        /// The online terminal that every sale and report runs on.
        /// </summary>
        const string sTerminal = "0a534867-6334-4dc6-95ec-f8ae2dee8ee0";
        /// <summary>
        /// Listed by the service but reported offline, so starting a sale on it gives 404.
        /// </summary>
        const string sOfflineTerminal = "7d1c2b3a-0e4f-4a5b-9c8d-1e2f3a4b5c6d";

        static clsPaymentSenseAPI NewHost()
        {
            clsPaymentSenseAPI oHost = new clsPaymentSenseAPI();
            oHost.SetHostInstanceAddress("localhost:5443");
            oHost.SetAPIKey("PH-TEST-KEY-1");
            return oHost;
        }

        static string StartSale(clsPaymentSenseAPI oHost, int iAmount)
        {
            string sResult = oHost.StartTransactionOnSpecificTerminal(sTerminal, "sale", iAmount, "GBP");
            // Expecting pending here makes every caller fail at once if another test left the
            // terminal busy; an Err reply is not JSON and fails in the parse.
            Assert.Equal("pending", (string)JObject.Parse(sResult)["state"]);
            return (string)JObject.Parse(sResult)["id"];
        }

        static string Field(string sJson, string sName)
        {
            // Checking for Err: first gives a clearer failure than the parse exception that an
            // error string would cause.
            Assert.DoesNotContain("Err:", sJson);
            return (string)JObject.Parse(sJson)[sName];
        }

        [Fact]
        public void GetListOfConnectedTerminals_ListsBoth()
        {
            JArray oTerminals = (JArray)JObject.Parse(NewHost().GetListOfConnectedTerminals())["data"];
            // The ids are compared in the order the service lists them, and the offline terminal
            // comes second.
            Assert.Equal(new[] { sTerminal, sOfflineTerminal }, oTerminals.Select(t => (string)t["id"]));
            Assert.Equal("offline", (string)oTerminals[1]["status"]);
        }

        [Fact]
        public void GetStatusOfSpecificTerminal_BusyWhileASaleIsOpen()
        {
            clsPaymentSenseAPI oHost = NewHost();
            Assert.Equal("available", Field(oHost.GetStatusOfSpecificTerminal(sTerminal), "status"));
            // The terminal reads busy from the moment a sale is pending until it is cancelled.
            string sId = StartSale(oHost, 500);
            Assert.Equal("busy", Field(oHost.GetStatusOfSpecificTerminal(sTerminal), "status"));
            Assert.Equal("cancelled", Field(oHost.CancelTransactionOnSpecificTerminal(sTerminal, sId), "state"));
            Assert.Equal("available", Field(oHost.GetStatusOfSpecificTerminal(sTerminal), "status"));
        }

        [Fact]
        public void GetListOfTransactionsForSpecificTerminal_ShowsTheOpenSale()
        {
            clsPaymentSenseAPI oHost = NewHost();
            // An idle terminal's list is compared as exact text, an empty data array.
            Assert.Equal("{\"data\":[]}", oHost.GetListOfTransactionsForSpecificTerminal(sTerminal));
            string sId = StartSale(oHost, 750);
            JArray oOpen = (JArray)JObject.Parse(oHost.GetListOfTransactionsForSpecificTerminal(sTerminal))["data"];
            // Cancelling before the assertions means a failing assertion still leaves the terminal
            // free for the other tests.
            oHost.CancelTransactionOnSpecificTerminal(sTerminal, sId);
            Assert.Equal(sId, (string)oOpen.Single()["id"]);
            Assert.Equal(750, (int)oOpen.Single()["amount"]);
        }

        [Fact]
        public void Sale_ReadsCardThenAnswersSignature()
        {
            clsPaymentSenseAPI oHost = NewHost();
            string sApproved = StartSale(oHost, 1250);
            // Reading the sale is what moves it past pending; here it stops at
            // signature_verification and waits for an answer.
            string sRead = oHost.GetTransactionDataForSpecificTransaction(sTerminal, sApproved);
            Assert.Equal("signature_verification", Field(sRead, "state"));
            // signatureRequired is a JSON boolean, and casting the token to string gives "True"
            // with a capital T.
            Assert.Equal("True", Field(sRead, "signatureRequired"));
            Assert.Equal("successful", Field(oHost.AnswerSignatureVerificationRequest(sTerminal, sApproved, true), "state"));

            string sDeclined = StartSale(oHost, 300);
            oHost.GetTransactionDataForSpecificTransaction(sTerminal, sDeclined);
            // Refusing the signature declines the sale and ends it, so the open-transaction list
            // is empty again.
            Assert.Equal("declined", Field(oHost.AnswerSignatureVerificationRequest(sTerminal, sDeclined, false), "state"));
            Assert.Equal("{\"data\":[]}", oHost.GetListOfTransactionsForSpecificTerminal(sTerminal));
        }

        [Fact]
        public void Report_StartsThenReadsAfterConflict()
        {
            clsPaymentSenseAPI oHost = NewHost();
            string sId = StartSale(oHost, 999);
            oHost.GetTransactionDataForSpecificTransaction(sTerminal, sId);
            oHost.AnswerSignatureVerificationRequest(sTerminal, sId, true);

            // The sale above was completed first, because a report on a terminal with an open sale
            // would meet the busy terminal.
            string sReport = oHost.StartReportFromSpecificTerminal(sTerminal, "totals");
            Assert.Equal("pending", Field(sReport, "state"));
            string sReportId = Field(sReport, "id");
            // The first read of a new report is expected to return 409 while it is still being
            // made; the second read gets the data, so no delay is needed between them.
            Assert.StartsWith("Err:409 - Conflict.", oHost.GetDataFromSpecificStartedReport(sTerminal, sReportId));
            string sData = Field(oHost.GetDataFromSpecificStartedReport(sTerminal, sReportId), "data");
            Assert.StartsWith("<ConnectReport", sData);
            // The count covers sales completed on this terminal, and the sale completed above
            // makes it at least one.
            Assert.Matches("<sale count=\"[1-9][0-9]*\"", sData);
        }

        [Fact]
        public void Errors()
        {
            // Each local check answers before any request is sent: first the missing address, then
            // the missing key.
            clsPaymentSenseAPI oHost = new clsPaymentSenseAPI();
            oHost.SetAPIKey("PH-TEST-KEY-1");
            Assert.Equal("Err:The client's Connect Host Instance Address has not been specified.", oHost.GetListOfConnectedTerminals());
            oHost = new clsPaymentSenseAPI();
            oHost.SetHostInstanceAddress("localhost:5443");
            Assert.Equal("Err:The client's API Key has not been specified.", oHost.StartTransactionOnSpecificTerminal(sTerminal, "sale", 100, "GBP"));

            // A wrong key gets past the local checks and is refused by the service with 401.
            oHost.SetAPIKey("PH-WRONG-KEY");
            Assert.Equal("Err:401 - Invalid credentials.", oHost.GetListOfConnectedTerminals());

            oHost = NewHost();
            Assert.Equal("Err:404 - Unavailable terminal or no data available for: no-such-terminal", oHost.GetStatusOfSpecificTerminal("no-such-terminal"));
            Assert.Equal("Err:404 - Unavailable terminal or no data available for: " + sOfflineTerminal, oHost.StartTransactionOnSpecificTerminal(sOfflineTerminal, "sale", 100, "GBP"));
            // An empty terminal id leaves a path the host does not serve; its 404 body is not the service's JSON.
            Assert.Equal("Err:404 - The remote server returned an error: (404) Not Found.", oHost.GetListOfTransactionsForSpecificTerminal(""));
            // An amount of 0 falls below the accepted range of 1 to 99999999.
            Assert.Equal("Err:422 - Invalid value. (Amount must be between 1 and 99999999)", oHost.StartTransactionOnSpecificTerminal(sTerminal, "sale", 0, "GBP"));
            Assert.Equal("Err:422 - Invalid value. (Transaction Type = 'loan').", oHost.StartTransactionOnSpecificTerminal(sTerminal, "loan", 100, "GBP"));

            // While a sale is pending, a second start gets one 423 text. Once the card has been
            // read and the sale waits for its signature, it gets a different 423 text, and
            // cancelling is no longer allowed.
            string sId = StartSale(oHost, 100);
            Assert.Equal("Err:423 - Unavailable terminal: '" + sTerminal + "'. Terminal is busy.", oHost.StartTransactionOnSpecificTerminal(sTerminal, "sale", 200, "GBP"));
            oHost.GetTransactionDataForSpecificTransaction(sTerminal, sId);
            Assert.Equal("Err:423 - Terminal " + sTerminal + " is busy, waiting for the last transaction's signature to be verified.", oHost.StartTransactionOnSpecificTerminal(sTerminal, "sale", 200, "GBP"));
            Assert.Equal("Err:422 - Unable to cancel the transaction.", oHost.CancelTransactionOnSpecificTerminal(sTerminal, sId));
            // Declining ends the sale, so a second answer on the same id is refused with 422
            // rather than acted on again.
            Assert.Equal("declined", Field(oHost.AnswerSignatureVerificationRequest(sTerminal, sId, false), "state"));
            Assert.Equal("Err:422 - Unable to action the signature check. When required, signatures must be verified within 80 seconds.", oHost.AnswerSignatureVerificationRequest(sTerminal, sId, true));

            // An unknown report type is refused in the same form as an unknown transaction type.
            Assert.Equal("Err:422 - Invalid value. (Report Type = 'weekly').", oHost.StartReportFromSpecificTerminal(sTerminal, "weekly"));
        }
    }
}
