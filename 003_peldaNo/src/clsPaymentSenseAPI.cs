using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using System.IO;

namespace peldaNo
{
    /// <summary>
    /// Wraps the card-terminal cloud service's REST calls for the till. Every public call returns
    /// either the raw JSON body of a successful response or a text starting with "Err:", so callers
    /// tell the two apart by that prefix alone. Each call opens its own request, and the object
    /// holds no connection between calls.
    /// </summary>
    public class clsPaymentSenseAPI : IDisposable
    {
        // -----------------------------------------------------------------------------------------------------------------

        #region Variable Declarations.

        // -----------------------------------------------------------------------------------------------------------------

        private bool disposed;

        // Standard Connect Variables.
        #region Client Connection Variables.

        // -----------------------------------------------------------------------------------------------------------------
        // These variables have to be specified by the main client/merchant application.
            
        // Specific client host address.
        private string sHostInstanceAddress = "";
        // Specific client API Key.
        private string sAPIKey = "";
        // Specific client Host Instance User Name.
        private string sHostInstanceUserName = "";
        // Specific client Host Instance User Password ( i.e. the API Key again ).
        private string sHostInstanceUserPassword = "";

        #endregion Client Connection Variables.

        #endregion Variable Declarations.

        // -----------------------------------------------------------------------------------------------------------------

        #region Client Facing Functions.
                    
        // -----------------------------------------------------------------------------------------------------------------

        public void SetHostInstanceAddress( string HostInstanceAddress )
        {
            // Set the client host address.
            this.sHostInstanceAddress = HostInstanceAddress;
        }

        // -----------------------------------------------------------------------------------------------------------------

        public void SetAPIKey( string APIKey )
        {
            // Set the client API Key.
            this.sAPIKey = APIKey;

            // Also set the username and password for convenience.
            this.sHostInstanceUserName = "hostuser";
            // The password is the API key itself and the user name is fixed, so one call here is
            // enough to pass all four checks in each request. Calling SetHostInstanceUserName or
            // SetHostInstanceUserPassword afterwards overrides these two values. Calling SetAPIKey
            // again later resets both of them.
            this.sHostInstanceUserPassword = APIKey;
        }

        // -----------------------------------------------------------------------------------------------------------------

        public void SetHostInstanceUserName( string HostInstanceUserName )
        {
            // Set the client host user name.
            this.sHostInstanceUserName = HostInstanceUserName;
        }

        // -----------------------------------------------------------------------------------------------------------------

        public void SetHostInstanceUserPassword( string HostInstanceUserPassword )
        {
            // Set the client host user password.
            this.sHostInstanceUserPassword = HostInstanceUserPassword;
        }

        // -----------------------------------------------------------------------------------------------------------------

        // The first of error.messages in a 401 or 404 reply's body, or the exception's own message
        // when the body is not JSON or has no error.messages.
        private static string FirstErrorMessage(WebException wex)
        {
            try
            {
                object responseObjectErr = JsonConvert.DeserializeObject(new StreamReader(wex.Response.GetResponseStream()).ReadToEnd());
                return (responseObjectErr as dynamic).error["messages"][0].Value.ToString();
            }
            catch (Exception)
            {
                return wex.Message;
            }
        }

        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 1. GET LIST OF CONNECTED TERMINALS ) ---

        // Retrives a list of the terminals that are connected to the Host instance. The terminal Id is required for performing operations on a terminal such as taking payments, fetching transaction data or receiving status updates.
        // To use this function first setup the SetAPIKey function.
        // Function returns a JSON string.
        // Example usage:        - GetListOfConnectedTerminals();
        // Expected JSON Result: - {"data":[{"id":"0a534867-6334-4dc6-95ec-f8ae2dee8ee0","providerId":"PDQ Simulator","status":"available","createdOn":"2014-11-18T10:18:23Z","lastSeenAt":"2017-05-24T07:02:16Z","deviceDetails":{}}]}

        // -----------------------------------------------------------------------------------------------------------------

        public string GetListOfConnectedTerminals()
        {
            // Every path below assigns this before the return, so the caller never receives the
            // empty starting value.
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            // The API key itself is never sent; only the user name and password below go into the
            // header. It is still checked here so that SetAPIKey stays the one required setup
            // call.
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals", sHostInstanceAddress));
                request.Method = "GET";
                request.Accept = "application/json";
                
                // Basic auth is built as base64 of "user:password" in ASCII. For example, "a:b"
                // becomes "YTpi". Any non-ASCII character in either part is turned into '?' before
                // encoding.
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // A non-2xx status never reaches this line, because GetResponse throws a
                // WebException for it, which is handled below.
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                // The response may be null when no HTTP reply arrived, such as on a DNS or
                // connection failure. A using block accepts null, and disposing the response here
                // also releases its stream after the branches below read it.
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        // This matches the framework's exception message text, so the branch is
                        // taken only when that exact wording appears in wex.Message.
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            // A name that cannot be resolved is reported with the same 503 prefix
                            // as a real 503 reply, so the caller handles both the same way.
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            // The method name is included because this wording is otherwise the
                            // same in every call.
                            sResult = "Err:Unexpected - NULL WebException Response in GetListOfConnectedTerminals: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    // Here the status can be matched by enum name because only codes with
                    // HttpStatusCode members are handled.
                    switch (httpErrorResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            // For 401 the service body is expected as
                            // {"error":{"messages":["..."]}}, and only the first message is kept.
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case HttpStatusCode.InternalServerError:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            // The host address is added so that a wrong address can be spotted in
                            // the text.
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        default:
                            // Statuses without a case return the whole exception text, including
                            // its stack trace.
                            sResult = "Err:" + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches anything thrown in the try block other than a WebException, such as
                // an invalid URI built from the host address.
                sResult = "Err:" + ex.ToString();
            }

            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 2. GET STATUS OF SPECIFIC TERMINAL ) ---

        // The terminal status is one of available, busy or offline and may affect subsequent operations on the terminal.
        // To use this function first setup the SetAPIKey function.
        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // Example usage:        - GetStatusOfSpecificTerminal( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0" );
        // Expected JSON Result: - {"id":"0a534867-6334-4dc6-95ec-f8ae2dee8ee0","providerId":"PDQ Simulator","status":"busy","createdOn":"2014-11-18T10:18:23Z"}

        // -----------------------------------------------------------------------------------------------------------------

        public string GetStatusOfSpecificTerminal( string sTerminalID ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}", sHostInstanceAddress, sTerminalID ));
                request.Method = "GET";
                request.Accept = "application/json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in GetStatusOfSpecificTerminal: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch (httpErrorResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        // Here a 404 carries the service's own message, taken from the first entry
                        // of error.messages.
                        case HttpStatusCode.NotFound:
                            var errorResult2 = FirstErrorMessage(wex);
                            sResult = "Err:404 - " + errorResult2;
                            break;
                        case HttpStatusCode.InternalServerError:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        default:
                            sResult = "Err:" + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }

            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 3. GET LIST OF TRANSACTIONS FOR SPECIFIC TERMINAL ) ---

        // Retrieve the list of currently pending transactions for a terminal by its Id. This is typically only a single transaction for a specific terminal, but the data structure allows more than one pending transaction on a terminal if required.
        // Use the StartTransactionOnSpecificTerminal function to make the terminal enter the PIN and card-read steps.
        // To use this function first setup the SetAPIKey function.
        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // Example usage:        - GetListOfTransactionsForSpecificTerminal( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0" );
        // Expected JSON Result: - {"data":[{"id":"630f8e80eb604d8e7334b3c08e4d4913","type":"sale","state":"pending","amount":1000,"currency":"GBP","createdOn":"2014-11-18T10:18:31Z","signatureRequired":true}]}
        
        // This function will return a current list of pending transactions in progress for a specific terminal.
        // As per the PaymentSense documentation, there can either be "0 or 1 pending transactions" on a given terminal, as their Web API can only handle one transaction at a time.

        // -----------------------------------------------------------------------------------------------------------------

        public string GetListOfTransactionsForSpecificTerminal( string sTerminalID ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/transactions", sHostInstanceAddress, sTerminalID));
                request.Method = "GET";
                request.Accept = "application/json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in GetListOfTransactionsForSpecificTerminal: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch (httpErrorResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case HttpStatusCode.NotFound:
                            var errorResult2 = FirstErrorMessage(wex);
                            sResult = "Err:404 - " + errorResult2;
                            break;
                        case HttpStatusCode.InternalServerError:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        default:
                            sResult = "Err:" + wex.ToString();
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }

            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 4. START TRANSACTION ON SPECIFIC TERMINAL ) ---

        // When a transaction is successfully started, the terminal will prompt a customer to enter their PIN and read their card. Within 30 seconds the transaction type and amount and currency must also be specified
        // in the textual card scheme response ( e.g. Visa/Mastercard ).
        // If no such response is provided then the transaction will timeout. The transaction will also fail if the PIN cannot be verified.
        // If the customer fails a third time, then the card is blocked and must be returned to the bank. The client application should check whether or not the payment succeeds and act accordingly.
        // Also, if the customer should decide to take their card out of the PDQ then this function will fail. The client application should again check whether or not the payment succeeds and act accordingly.
        // Any pending transaction on a PDQ should be cancelled ( and the card-scheme response also cancelled if already entered ) before a new transaction can begin.
        // Supported transaction types are - sale/refund.
        // Transaction Amount is given in pence/cents and must be between 1 and 99999999.

        // This function will take payment from a specific terminal.
        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        // Example usage:        - StartTransactionOnSpecificTerminal( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "sale", 1000, "GBP" );
        // Expected JSON Result: - {"data":[{"id":"630f8e80eb604d8e7334b3c08e4d4913","type":"sale","state":"pending","amount":1000,"currency":"GBP","createdOn":"2014-11-18T10:18:31Z","signatureRequired":true}]}
        
        // -----------------------------------------------------------------------------------------------------------------

        public string StartTransactionOnSpecificTerminal( string sTerminalID, string sTransactionType, int iTransactionAmount, string sCurrencyCode ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/transactions", sHostInstanceAddress, sTerminalID));
                request.Method = "POST";
                request.Accept = "application/json";
                // The service expects this vendor media type on request bodies. Only the calls
                // that send a body set it.
                request.ContentType = "application/connect.v1+json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // Setup the JSON Start Transaction request parameters.
                var oTransactionStart = new { transactionType = sTransactionType, amount = iTransactionAmount, currencyCode = sCurrencyCode };
                
                string sJsonString = JsonConvert.SerializeObject( oTransactionStart );
            
                // Length is the UTF-8 byte count, not the character count. The body is written
                // before GetResponse, which then sends it.
                byte[] byteArray = Encoding.UTF8.GetBytes( sJsonString );
                Stream dataStream = request.GetRequestStream();
                dataStream.Write( byteArray, 0, byteArray.Length );
                dataStream.Close();
                
                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else if ( wex.Message.Contains("The underlying connection was closed") )
                        {
                            sResult = "Err:503 - Service Unavailable. (HostAddress = " + sHostInstanceAddress + "). " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in StartTransactionOnSpecificTerminal: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    // Cast to int because this framework has no HttpStatusCode members for 422 or
                    // 423, so those codes can only be matched by number.
                    switch ((int)httpErrorResponse.StatusCode)
                    {
                        case 401:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case 404:
                            var errorResult2 = FirstErrorMessage(wex);
                            sResult = "Err:404 - " + errorResult2;
                            break;
                        case 500:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case 503:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        case 422:
                            // The service's 422 body is read as plain text and matched by
                            // substring. The first matching phrase decides the result.
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // A busy terminal reported under 422 is returned with the 423
                                // prefix, matching the 423 case below. This lets the caller check
                                // a single code for a busy terminal.
                                if ( sErrorText.Contains("Terminal is busy") )
                                {
                                    sResult = "Err:423 - Unavailable terminal: '" + sTerminalID + "'. Terminal is busy.";
                                }
                                else if ( sErrorText.Contains("Invalid value.") )
                                {
                                    // The body names the offending field. Only transactionType
                                    // gets its own text, and any other invalid field falls to the
                                    // generic message.
                                    if ( sErrorText.Contains("transactionType") )
                                    {
                                        sResult = "Err:422 - Invalid value. (Transaction Type = '" + sTransactionType + "').";
                                    }
                                    else
                                    {
                                        sResult = "Err:422 - Invalid value.";
                                    }
                                }
                                else if ( sErrorText.Contains("Must be between ") )
                                {
                                    // The range in this text is fixed here and is not read from
                                    // the service reply.
                                    sResult = "Err:422 - Invalid value. (Amount must be between 1 and 99999999)";
                                }
                                else
                                {
                                    // Any unrecognised 422 body is passed through unchanged after
                                    // the prefix.
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        case 423:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // This test comes before the plain busy test, so the more specific
                                // reason wins when both phrases could appear.
                                if ( sErrorText.Contains("waiting for the last transaction's signature") )
                                {
                                    sResult = "Err:423 - Terminal " + sTerminalID + " is busy, waiting for the last transaction's signature to be verified.";
                                }
                                else if ( sErrorText.Contains("Terminal is busy") )
                                {
                                    sResult = "Err:423 - Unavailable terminal: '" + sTerminalID + "'. Terminal is busy.";
                                }
                                else if ( sErrorText.Contains("Invalid value.") )
                                {
                                    // An invalid value reported under 423 is returned with the 422
                                    // prefix, the same as the 422 case.
                                    sResult = "Err:422 - Invalid value.";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        default:
                            // Unhandled codes are marked "Unknown" here, unlike the first three
                            // methods, which use a bare "Err:".
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 5. CANCEL TRANSACTION ON SPECIFIC TERMINAL ) ---

        // Cancels a pending transaction by its id. Pending transactions are typically waiting for a customer to authenticate and therefore represent an unpredictable delay in the overall operation of the system.
        // This function will cancel a pending transaction on a specific terminal.
        // Example usage:        - CancelTransactionOnSpecificTerminal( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "630f8e80eb604d8e7334b3c08e4d4913" );
        // Please Note that calling this function when there is no pending transaction on a terminal does not cause any issue, it merely returns an error.

        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        
        // -----------------------------------------------------------------------------------------------------------------

        public string CancelTransactionOnSpecificTerminal( string sTerminalID, string sTransactionID ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }

            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/transactions/{2}", sHostInstanceAddress, sTerminalID, sTransactionID));
                request.Method = "DELETE";
                request.Accept = "application/json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in CancelTransactionOnSpecificTerminal: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch ((int)httpErrorResponse.StatusCode)
                    {
                        case 401:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case 404:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // The service's 404 text is replaced with a longer troubleshooting
                                // message that names the terminal id.
                                if ( sErrorText.Contains("Unavailable terminal or no data available for") )
                                {
                                    sResult = "Err:404 - Unavailable terminal or no data available for: '" + sTerminalID + "'. Please check that the PDQ is idle and no action is prompted on its screen, that its network and power cables are correctly connected and that it is not in Standalone Mode. Finally, restart the PDQ and, if the problem persists, please contact support.";
                                }
                                else if ( sErrorText.Contains("Invalid value") )
                                {
                                    // An invalid-value body under 404 is returned with the 422
                                    // prefix and quotes the transaction id that was sent.
                                    sResult = "Err:422 - Invalid value. (TransactionID = '" + sTransactionID + "').";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        case 500:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case 503:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        case 422:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // Two different service wordings both mean the cancel was refused,
                                // so both map to one result text.
                                if ( sErrorText.Contains("Unable to cancel the transaction") )
                                {
                                    sResult = "Err:422 - Unable to cancel the transaction.";
                                }
                                else if ( sErrorText.Contains("Transaction could not be cancelled") )
                                {
                                    sResult = "Err:422 - Unable to cancel the transaction.";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        default:
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }

        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 6. GET TRANSACTION DATA FOR SPECIFIC TRANSACTION ) ---

        // Retrieves the latest data for a pending transaction.
        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Use the "id" held within a "data" node returned from the StartTransactionOnSpecificTerminal call.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        // Example usage:        - GetTransactionDataForSpecificTransaction( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "5f52a92cb94a1aad6c911333e57da14b" );

        // -----------------------------------------------------------------------------------------------------------------

        public string GetTransactionDataForSpecificTransaction( string sTerminalID, string sTransactionID ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/transactions/{2}", sHostInstanceAddress, sTerminalID, sTransactionID ));
                request.Method = "GET";
                request.Accept = "application/json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in GetTransactionDataForSpecificTransaction: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch (httpErrorResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case HttpStatusCode.NotFound:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // The 404 handling here is the same as in the cancel and signature
                                // calls, so callers get the same texts from all three.
                                if ( sErrorText.Contains("Unavailable terminal or no data available for") )
                                {
                                    sResult = "Err:404 - Unavailable terminal or no data available for: '" + sTerminalID + "'. Please check that the PDQ is idle and no action is prompted on its screen, that its network and power cables are correctly connected and that it is not in Standalone Mode. Finally, restart the PDQ and, if the problem persists, please contact support.";
                                }
                                else if ( sErrorText.Contains("Invalid value") )
                                {
                                    sResult = "Err:422 - Invalid value. (TransactionID = '" + sTransactionID + "').";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        case HttpStatusCode.InternalServerError:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        default:
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 7. ANSWER SIGNATURE VERIFICATION REQUEST ) ---

        // If a completed transaction has answerSignatureVerificationRequest set to true then the transaction requires a further response from the host application before it is considered definitively complete.
        // A signature will be required for transactions where the associated card is not capable of accepting a PIN, such as Maestro cards.
        // The purpose of a signature check is to verify the cardholder approved the transaction and to check for potential fraud, such as the card being cloned and a spoof PIN pad overlaid on the terminal to capture the PIN.
        // When a signature check is required, the host application can request a copy of the transaction slip from the terminal and prints it ready for the merchant to compare it with the debit card signature strip.
        // The host application presents the outstanding verification question to the merchant and then uses this API to notify the status.

        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        // Boolean value - Set this to True to approve the transaction, or False to decline it.
        // Once a transaction has been answered either way it will be considered completed.
        // Example usage:        - AnswerSignatureVerificationRequest( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "630f8e80eb604d8e7334b3c08e4d4913", true );
        // Signature approved result -            {"id":"630f8e80eb604d8e7334b3c08e4d4913","terminalId":"0a534867-6334-4dc6-95ec-f8ae2dee8ee0","type":"sale","state":"approved","amount":1234,"currency":"GBP","createdOn":"2014-11-18T11:24:18Z","authCode":"081484","cardScheme":"VISA","cardSchemeName":"Visa","card":"431914-3019","maskedPAN":"431914******3019"}
        // Signature rejected result -            {"id":"537b2a6dc8b8b9cda211e3e7081b9c04","terminalId":"0a534867-6334-4dc6-95ec-f8ae2dee8ee0","type":"sale","state":"rejected","amount":444,"currency":"GBP","createdOn":"2014-11-18T11:24:27Z"}

        // -----------------------------------------------------------------------------------------------------------------

        public string AnswerSignatureVerificationRequest( string sTerminalID, string sTransactionID, Boolean AnswerValue ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/transactions/{2}/signature", sHostInstanceAddress, sTerminalID, sTransactionID ));
                request.Method = "PUT";
                request.Accept = "application/json";
                request.ContentType = "application/connect.v1+json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // Setup the JSON Signature Check request parameters.
                var oSignatureCheck = new { approved = AnswerValue };
                
                string sJsonString = JsonConvert.SerializeObject( oSignatureCheck );
                
                byte[] byteArray = Encoding.UTF8.GetBytes( sJsonString );
                Stream dataStream = request.GetRequestStream();
                dataStream.Write( byteArray, 0, byteArray.Length );
                dataStream.Close();
                
                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else if ( wex.Message.Contains("The underlying connection was closed") )
                        {
                            sResult = "Err:503 - Service Unavailable. (HostAddress = " + sHostInstanceAddress + "). " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in AnswerSignatureVerificationRequest: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch ((int)httpErrorResponse.StatusCode)
                    {
                        case 401:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case 404:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                if ( sErrorText.Contains("Unavailable terminal or no data available for") )
                                {
                                    sResult = "Err:404 - Unavailable terminal or no data available for: '" + sTerminalID + "'. Please check that the PDQ is idle and no action is prompted on its screen, that its network and power cables are correctly connected and that it is not in Standalone Mode. Finally, restart the PDQ and, if the problem persists, please contact support.";
                                }
                                else if ( sErrorText.Contains("Invalid value") )
                                {
                                    sResult = "Err:422 - Invalid value. (TransactionID = '" + sTransactionID + "').";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        case 500:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case 503:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        case 422:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                // A busy terminal is reported with the 423 prefix, but unlike the
                                // other calls this text does not name the terminal.
                                if ( sErrorText.Contains("Terminal is busy") )
                                {
                                    sResult = "Err:423 - The Terminal is busy.";
                                }
                                else if ( sErrorText.Contains("Invalid value.") )
                                {
                                    sResult = "Err:422 - Invalid value.";
                                }
                                else if ( sErrorText.Contains("When required, signatures must be verified within") )
                                {
                                    sResult = "Err:422 - Unable to action the signature check. When required, signatures must be verified within 80 seconds.";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        default:
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 8. START REPORT FROM SPECIFIC TERMINAL ) ---

        // Initiates a report on a PDQ terminal, such as for End-Of-Day processing.

        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        // Example usage:        - StartReportFromSpecificTerminal( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "totals" );
        // Expected JSON Result: - {"id":"63cc5a3b0d4d54860dcbed860f94b7c8","terminalId":"0a534867-6334-4dc6-95ec-f8ae2dee8ee0","type":"totals!EOD","state":"pending","createdOn":"2014-11-18T10:39:30Z"}
        
        // Optional report types are - Blank string "" for EOD, "totals" for totals, "number" for last 16 transaction numbers, "details" for all transaction details ( The PDQ Sim does not accept the "number" or "details" report types ).
        
        // -----------------------------------------------------------------------------------------------------------------

        public string StartReportFromSpecificTerminal( string sTerminalID, string sReportType ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/reports", sHostInstanceAddress, sTerminalID ));
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/connect.v1+json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // Setup the JSON Start Report request parameters.
                var oReportStart = new { reportType = sReportType };
                
                string sJsonString = JsonConvert.SerializeObject( oReportStart );
            
                byte[] byteArray = Encoding.UTF8.GetBytes( sJsonString );
                Stream dataStream = request.GetRequestStream();
                dataStream.Write( byteArray, 0, byteArray.Length );
                dataStream.Close();
                
                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else if ( wex.Message.Contains("The underlying connection was closed") )
                        {
                            sResult = "Err:503 - Service Unavailable. (HostAddress = " + sHostInstanceAddress + "). " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in StartReportFromSpecificTerminal: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch ((int)httpErrorResponse.StatusCode)
                    {
                        case 401:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case 404:
                            // Here a 404 uses the service's first error message instead of the
                            // troubleshooting text.
                            var errorResult2 = FirstErrorMessage(wex);
                            sResult = "Err:404 - " + errorResult2;
                            break;
                        case 500:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case 503:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        case 422:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                if ( sErrorText.Contains("Terminal is busy") )
                                {
                                    sResult = "Err:423 - Unavailable terminal: '" + sTerminalID + "'. Terminal is busy.";
                                }
                                else if ( sErrorText.Contains("Invalid report type") )
                                {
                                    sResult = "Err:422 - Invalid value. (Report Type = '" + sReportType + "').";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        default:
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        // --- ( 9. GET DATA FROM SPECIFIC STARTED REPORT ) ---

        // Gets data about a report once it has finished processing.
        // Uses the reportId returned from the StartReportFromSpecificTerminal call.
        // The x-terminalId is required. Use the GetListOfConnectedTerminals function to get it.
        // Function returns a JSON string.
        // To use this function first setup the SetAPIKey function.
        // Example usage:        - GetDataFromSpecificStartedReport( "0a534867-6334-4dc6-95ec-f8ae2dee8ee0", "9ccaaeebdea4955dec59425126297404" );
        // Expected JSON Result: - {"data": '<ConnectReport version="5.17.1">
        //                                     <Header>
        //                                     <CurrenttViewMode>EOD</CurrenttViewMode>
        //                                     <EodSuccessful>false</EodSuccessful>
        //                                     <EodMessage>The End-Of-Day failed. The Demo system does not allow EOD operations.</EodMessage>
        //                                     <PanBuilderVersion>5.17.1</PanBuilderVersion>
        //                                     </Header>
        //                                   </ConnectReport>'}

        // -----------------------------------------------------------------------------------------------------------------

        public string GetDataFromSpecificStartedReport( string sTerminalID, string sReportID ) // x-terminalId
        {
            string sResult = "";

            // CHECK PARAMETERS.
            // --- ERROR CHECKING ---
            if ( sHostInstanceAddress.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Address has not been specified."; }
            if ( sAPIKey.Trim() == String.Empty ) { return "Err:The client's API Key has not been specified."; }
            if ( sHostInstanceUserName.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance Username has not been specified."; }
            if ( sHostInstanceUserPassword.Trim() == String.Empty ) { return "Err:The client's Connect Host Instance User Password has not been specified."; }
            
            try
            {
                // Setup the auth details.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("https://{0}/pac/terminals/{1}/reports/{2}", sHostInstanceAddress, sTerminalID, sReportID ));
                request.Method = "GET";
                request.Accept = "application/json";
                
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(sHostInstanceUserName + ":" + sHostInstanceUserPassword));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // --- START THE REQUEST ---
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                sResult = text;
            }
            catch (WebException wex)
            {
                using (var errorResponse = wex.Response)
                {
                    if (wex.Response == null)
                    {
                        if ( wex.Message.Contains("The remote name could not be resolved") )
                        {
                            sResult = "Err:503 - Service Unavailable. " + wex.Message;
                        }
                        else
                        { 
                            sResult = "Err:Unexpected - NULL WebException Response in GetDataFromSpecificStartedReport: " + System.Environment.NewLine + System.Environment.NewLine + wex.Message;
                        }
                    }
                    else
                    { 
                    var httpErrorResponse = (HttpWebResponse)errorResponse;
                    switch (httpErrorResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            var errorResult1 = FirstErrorMessage(wex);
                            sResult = "Err:401 - " + errorResult1;
                            break;
                        case HttpStatusCode.NotFound:
                            using (StreamReader errorReader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string sErrorText = errorReader.ReadToEnd();
                                if ( sErrorText.Contains("Unavailable terminal or no data available for") )
                                {
                                    sResult = "Err:404 - Unavailable terminal or no data available for: '" + sTerminalID + "'. Please check that the PDQ is idle and no action is prompted on its screen, that its network and power cables are correctly connected and that it is not in Standalone Mode. Finally, restart the PDQ and, if the problem persists, please contact support.";
                                }
                                else if ( sErrorText.Contains("Invalid report id") )
                                {
                                    // An invalid report id under 404 is returned with the 422
                                    // prefix, the same way transaction ids are handled.
                                    sResult = "Err:422 - Invalid value. (ReportID = '" + sReportID + "').";
                                }
                                else
                                {
                                    sResult = "Err:" + sErrorText;
                                }
                            }
                            break;
                        // A 409 means the report was not ready yet. The caller can ask again later
                        // with the same ids.
                        case HttpStatusCode.Conflict:
                            sResult = "Err:409 - Conflict. This can occur when the 'Start Report' function has not had enough time to finish before the 'Get Report Details' function is initiated.";
                            break;
                        case HttpStatusCode.InternalServerError:
                            sResult = "Err:500 - An internal Connect error has occurred. " + wex.Message;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            sResult = "Err:503 - Service Unavailable. No server is available to handle this request. ( HostAddress = " + sHostInstanceAddress + " )";
                            break;
                        default:
                            sResult = "Err:Unknown - " + wex.ToString();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                sResult = "Err:" + ex.ToString();
            }
            return sResult;
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        #endregion Client Facing Functions.

        // -----------------------------------------------------------------------------------------------------------------

        #region System Functions.

        // -----------------------------------------------------------------------------------------------------------------

        // Dispose( bool disposing )
        // Marks the object as disposed.

        protected virtual void Dispose( bool disposing )
        {
            // Only the flag is set, because the class holds no unmanaged resources or open
            // connections. The public methods never read this flag, so they keep working after
            // Dispose.
            if ( !this.disposed )
            {
                // A second Dispose call finds the flag already set and does nothing.
                this.disposed = true;
            }
        }
        
        // -----------------------------------------------------------------------------------------------------------------

        public void Dispose()
        {
            // Calls the Dispose( bool ) Method.
            Dispose(true);
        }

        // -----------------------------------------------------------------------------------------------------------------

        #endregion System Functions.
    }
}
