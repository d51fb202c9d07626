/*
 * Calls four client objects in turn and prints each reply: a postcode search, a card sale, an HTML
 * e-mail and a VAT sequence. Later calls take their inputs from earlier JSON replies. The sale's
 * id feeds the status read and the signature answer, and the VAT obligations use the access_token
 * from the token reply and the vrn of the created organisation. BrowserPage runs between the
 * sign-in request and the token exchange and waits for the saved page that holds the authorisation
 * code.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Example
{
    // A short caller of Back end: a postcode lookup, a card sale, an e-mailed receipt and the VAT
    // obligations of a new sandbox organisation. Run it with ./test.sh example (the stand-ins up).
    class Program
    {
        static void Main()
        {
            //postcode lookup
            belveVio.clsWebPostcodeAPI oPostcode = new belveVio.clsWebPostcodeAPI();
            oPostcode.SetWebAPIAccountKey("PC-TEST-KEY-1");
            oPostcode.SetSearchTerm("EX1 1AA");
            Console.WriteLine("GetUKAddresses: " + oPostcode.GetUKAddresses());

            //card sale with its signature check
            const string sTerminalID = "0a534867-6334-4dc6-95ec-f8ae2dee8ee0";
            peldaNo.clsPaymentSenseAPI oPayment = new peldaNo.clsPaymentSenseAPI();
            oPayment.SetHostInstanceAddress("localhost:5443");
            oPayment.SetAPIKey("PH-TEST-KEY-1");
            // The amount is in pence: 1250 is the 12.50 GBP that the receipt below shows.
            string sSale = oPayment.StartTransactionOnSpecificTerminal(sTerminalID, "sale", 1250, "GBP");
            Console.WriteLine("StartTransactionOnSpecificTerminal: " + sSale);
            // Parse throws if the sale reply is not JSON, and a reply without an id leaves
            // sTransactionID null for the two calls below.
            string sTransactionID = (string)JObject.Parse(sSale)["id"];
            Console.WriteLine("GetTransactionDataForSpecificTransaction: " + oPayment.GetTransactionDataForSpecificTransaction(sTerminalID, sTransactionID));
            // Against the host in stubs/Services/PaymentHost.cs, the read just above is what moves
            // the sale into signature_verification, so this approval depends on that read running
            // first.
            Console.WriteLine("AnswerSignatureVerificationRequest: " + oPayment.AnswerSignatureVerificationRequest(sTerminalID, sTransactionID, true));

            //e-mailed receipt
            garbeRo.clsEmailSMTP oEmail = new garbeRo.clsEmailSMTP();
            oEmail.SetSMTPServer("localhost");
            oEmail.SetEmailFrom("till@shop.example");
            oEmail.SetEmailFromDisplayName("Corner Shop");
            oEmail.SetEmailTo("customer@example.com");
            oEmail.SetEmailSubject("Your receipt");
            oEmail.SetEmailBody("<p>Card sale: <b>12.50 GBP</b></p>");
            oEmail.SetEmailBodyIsHTML(true);
            oEmail.SetOverridingSMTPUsername("till");
            oEmail.SetOverridingSMTPPassword("secret");
            Console.WriteLine("SendEmail: " + oEmail.SendEmail());

            //VAT obligations of a new sandbox organisation
            selvaLia.clsMTDForVATAPI oVAT = new selvaLia.clsMTDForVATAPI();
            oVAT.SetIsTestMode(true);
            oVAT.SetIsSNiP(false);
            string sOrganisation = oVAT.CreateOrganisationTestUser();
            Console.WriteLine("CreateOrganisationTestUser: " + sOrganisation);
            string sPage = BrowserPage(oVAT);
            string sTokens = oVAT.ApplyAuthorisationCodeToGetTokens(Regex.Match(sPage, "id=\"authorisation-code\">([^<]+)<").Groups[1].Value);
            Console.WriteLine("ApplyAuthorisationCodeToGetTokens: " + sTokens);
            // The format strings keep only the year from today, so the range runs from January 1
            // to December 31 of the current year.
            Console.WriteLine("RetrieveVATObligationsAPI: " + oVAT.RetrieveVATObligationsAPI((string)JObject.Parse(sTokens)["access_token"],
                (string)JObject.Parse(sOrganisation)["vrn"], DateTime.Today.ToString("yyyy-01-01"), DateTime.Today.ToString("yyyy-12-31"), ""));
        }

        //the sign-in page that the (stand-in) browser keeps, holding the authorisation code to copy
        static string BrowserPage(selvaLia.clsMTDForVATAPI oVAT)
        {
            string sPage = Path.Combine(Environment.GetEnvironmentVariable("BACKEND_BROWSER") ?? ".", "last.html");
            // Removing the old page first means the wait below can only see a page written for
            // this sign-in; File.Delete does nothing when the file is absent.
            File.Delete(sPage);
            oVAT.LoadBrowserForHMRCLoginToProvideAuthorisationCodeReadyToCopyAndPaste(selvaLia.enumAuthorisationRequest.View);
            // Polls every 100 ms for at most 300 tries, about 30 seconds; if the page never
            // appears, ReadAllText throws FileNotFoundException.
            for (int i = 0; i < 300 && !File.Exists(sPage); i++)
                Thread.Sleep(100);
            return File.ReadAllText(sPage);
        }
    }
}
