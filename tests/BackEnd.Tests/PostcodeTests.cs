/*
 * Drives clsWebPostcodeAPI against the postcode service: validity checks, account status, address
 * lookups on one page and over several, and the error strings. Replies are XML text on success and
 * text starting "Err:" otherwise. The account balance is state the service keeps between calls, so
 * the charging test compares with a fresh read rather than a fixed number. The last test runs its
 * lookups in a separate AppDomain with its own configuration file, which is how that test gives
 * PostcoderBaseURL a different value.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using belveVio;
using Xunit;

namespace BackEnd.Tests
{
    // Calls clsWebPostcodeAPI against the postcode web service stand-in (App.config: PostcoderBaseURL).
    public class PostcodeTests
    {
        const string sKey = "PC-TEST-KEY-1";

        /// <summary>
        /// NewLookup("") is also used for account status, which needs the key but not a search
        /// term.
        /// </summary>
        static clsWebPostcodeAPI NewLookup(string sSearchTerm)
        {
            clsWebPostcodeAPI oLookup = new clsWebPostcodeAPI();
            oLookup.SetWebAPIAccountKey(sKey);
            oLookup.SetSearchTerm(sSearchTerm);
            oLookup.SetCustomerIdentifier("till-1");
            return oLookup;
        }

        /// <summary>
        /// Reads the balance through a new client, so the figure reflects every lookup made so far.
        /// </summary>
        static int Balance()
        {
            return (int)XElement.Parse(NewLookup("").GetAccountStatus()).Element("balance");
        }

        [Fact]
        public void IsPostcodeValid_KnownAndUnknown()
        {
            // A lower-case postcode is accepted, and an unknown one gives "false" rather than an
            // error.
            Assert.Equal("true", NewLookup("ex1 1aa").IsPostcodeValid());
            Assert.Equal("false", NewLookup("ZZ9 9ZZ").IsPostcodeValid());
        }

        [Fact]
        public void GetAccountStatus_ChargesOneCreditPerLookup()
        {
            XElement oStatus = XElement.Parse(NewLookup("").GetAccountStatus());
            Assert.Equal("Corner Shop Ltd", (string)oStatus.Element("name"));
            int iBalance = (int)oStatus.Element("balance");

            // One address lookup is expected to take exactly one credit off the balance read just
            // before it.
            Assert.DoesNotContain("Err:", NewLookup("DP3 9CC").GetUKAddresses());
            Assert.Equal(iBalance - 1, Balance());
        }

        [Fact]
        public void GetUKAddresses_OnePage()
        {
            XElement oAddresses = XElement.Parse(NewLookup("EX1 1AA").GetUKAddresses()).Element("Addresses");
            Assert.Equal(2, oAddresses.Elements("Address").Count());
            XElement oFirst = oAddresses.Elements("Address").First();
            Assert.Equal("Corner Shop Ltd", (string)oFirst.Element("organisation"));
            Assert.Equal("1 High Street", (string)oFirst.Element("line1"));
            XElement oSecond = oAddresses.Elements("Address").Last();
            Assert.Equal("Flat 2", (string)oSecond.Element("line1"));
            Assert.Equal("3 High Street", (string)oSecond.Element("line2"));
            Assert.Equal("EX1 1AA", (string)oSecond.Element("postcode"));
            // morevalues is expected only on a page with more results after it, and this
            // postcode's two addresses fit in one page.
            Assert.Null(oSecond.Element("morevalues"));
        }

        [Fact]
        public void GetUKAddresses_MergesEveryPage()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), "postcode-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            clsWebPostcodeAPI oLookup = NewLookup("SF2 4BB");
            // A limit of 20 is above this postcode's 7 results, so the client fetches and merges
            // every page instead of failing as it does in Errors.
            oLookup.SetMaxNumOfAddressesToReturn(20);
            // With a folder set, the merged result is also saved there as @tmpAddresses.xml.
            oLookup.SetCreateXMLFilesLocation(sFolder);

            XElement oAddresses = XElement.Parse(oLookup.GetUKAddresses()).Element("Addresses");
            // The last line element of each address must run from 1 Mill Lane to 7 Mill Lane in
            // order, which shows that no page was lost, repeated or reordered in the merge.
            Assert.Equal(Enumerable.Range(1, 7).Select(i => i + " Mill Lane"),
                oAddresses.Elements("Address").Select(a => a.Elements().Where(e => e.Name.LocalName.StartsWith("line")).Last().Value));
            XElement oSaved = XElement.Load(Path.Combine(sFolder, "@tmpAddresses.xml"));
            Assert.Equal(7, oSaved.Element("Addresses").Elements("Address").Count());
        }

        [Fact]
        public void Errors()
        {
            clsWebPostcodeAPI oLookup = NewLookup("EX1 1AA");
            // A key of one space counts as missing, and all three methods refuse it before sending
            // a request.
            oLookup.SetWebAPIAccountKey(" ");
            Assert.Equal("Err:The customer's API Key has not been specified.", oLookup.IsPostcodeValid());
            Assert.Equal("Err:The customer's API Key has not been specified.", oLookup.GetAccountStatus());
            Assert.Equal("Err:The customer's API Key has not been specified.", oLookup.GetUKAddresses());

            Assert.Equal("Err:The Search Term has not been specified.", NewLookup("").IsPostcodeValid());
            Assert.Equal("Err:The Search Term has not been specified.", NewLookup("").GetUKAddresses());

            oLookup = NewLookup("EX1 1AA");
            oLookup.SetWebAPIAccountKey("PC-UNKNOWN-KEY");
            // An unknown key gets past the local checks and is refused by the service with 403.
            Assert.StartsWith("Err:403 - Account Level Error.", oLookup.GetUKAddresses());

            oLookup = NewLookup("SF2 4BB");
            // A limit of 5 below the 7 results makes the lookup fail, with both numbers in the
            // text, rather than return some of the results.
            oLookup.SetMaxNumOfAddressesToReturn(5);
            Assert.Equal("Err:The number of Address Search Results to return exceeds the Limit that is currently set." + Environment.NewLine + Environment.NewLine +
                "Limit currently set to: 5" + Environment.NewLine + "Address Search Results: 7", oLookup.GetUKAddresses());
        }

        // A caller whose PostcoderBaseURL names a port where nothing listens gets no HTTP reply at all.
        [Fact]
        public void NoReply_ReturnsErr()
        {
            string sConfig = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(sConfig, "<configuration><appSettings><add key=\"PostcoderBaseURL\" value=\"https://localhost:1/pcw/\" /></appSettings></configuration>");
            // The new domain reads its configuration from sConfig, so PostcoderBaseURL points at
            // port 1 there while this domain keeps the working URL.
            AppDomain oDomain = AppDomain.CreateDomain("offline", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = sConfig });
            try
            {
                // LookUpOffline runs inside that domain and hands its results back through the
                // domain's data slot, since the callback cannot return a value.
                oDomain.DoCallBack(LookUpOffline);
                foreach (string sResult in (string[])oDomain.GetData("results"))
                    Assert.StartsWith("Err:System.Net.WebException", sResult);
            }
            finally
            {
                // Unloading in finally drops the domain even when an assertion fails.
                AppDomain.Unload(oDomain);
            }
        }

        /// <summary>
        /// Static, so DoCallBack can run it in the other domain without an instance to carry
        /// across.
        /// </summary>
        static void LookUpOffline()
        {
            clsWebPostcodeAPI oLookup = NewLookup("EX1 1AA");
            AppDomain.CurrentDomain.SetData("results", new[] { oLookup.IsPostcodeValid(), oLookup.GetAccountStatus(), oLookup.GetUKAddresses() });
        }
    }
}
