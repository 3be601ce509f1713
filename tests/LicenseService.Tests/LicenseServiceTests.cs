/*
 * Runs each service request over HTTP against one LicenseServer shared by the whole class. The
 * tests check both the reply and the rows the service leaves in its database. Because the database
 * is shared, each test uses its own VIN, and any value another test can change is read before
 * acting. Number and Result wrap the server's Scalar and Post for the common cases: an integer
 * query, and a request expected to answer 200.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

namespace LicenseService.Tests
{
    /// <summary>The jobs over HTTP against the started service and their effect on its database.</summary>
    public class LicenseServiceTests : IClassFixture<LicenseServer>
    {
        /// <summary>
        /// The seeded admin account is the default credentials for Result. User is a seeded account
        /// without the admin role.
        /// </summary>
        private const string Admin = "admin:PASSWORD_PLACEHOLDER_1";
        private const string User = "asmith:PASSWORD_PLACEHOLDER_3";
        private readonly LicenseServer server;

        public LicenseServiceTests(LicenseServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// SQLite returns integers as 64-bit values, so every number is compared as long.
        /// </summary>
        private long Number(string sql, params object[] values) => Convert.ToInt64(server.Scalar(sql, values));

        /// <summary>
        /// Posts to /json/reply/&lt;request&gt;, asserts 200 and returns only the Result text.
        /// </summary>
        private string Result(string request, object body, string credentials = Admin) =>
            server.Post<TunerResponse>(request, body, credentials).Result;

        [Theory]
        [InlineData("admin", "PASSWORD_PLACEHOLDER_1")]
        [InlineData("asmith", "PASSWORD_PLACEHOLDER_3")]
        public void SeededUserSignsInWithBasicAuth(string user, string password)
        {
            var response = server.Send("/auth/basic", null, user + ":" + password);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"UserName\":\"" + user + "\"", LicenseServer.Body(response));
            // The same account with a wrong password gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, server.Send("/auth/basic", null, user + ":wrong").StatusCode);
        }

        [Fact]
        public void RequestWithoutCredentialsIs401()
        {
            var response = server.Send("/json/reply/GetTunerDataBySerial", new { CableSerial = "4C774E" });
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            // The 401 reply names the basic scheme, so a client knows to send Basic credentials.
            Assert.Equal("basic", response.Headers.WwwAuthenticate.Single().Scheme);
        }

        [Fact]
        public void RegisteredUserSignsInButGets403OnAdminRequest()
        {
            var registration = new { UserName = "newtuner", Email = "new@tuner.example", Password = "secret9" };
            var response = server.Send("/register", registration);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Registration gives no role, which is stored as NULL.
            Assert.Equal(1, Number("SELECT COUNT(*) FROM UserAuth WHERE UserName = @p0 AND Roles IS NULL", "newtuner"));
            // Registering the same user name again is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, server.Send("/register", registration).StatusCode);

            // The new user may call GetTunerDataBySerial but gets 403 on the admin-only request.
            server.Post<TunerInfoResult>("GetTunerDataBySerial", new { CableSerial = "4C686E" }, "newtuner:secret9");
            server.Post<object>("RequestNeededLicenses", new { }, "newtuner:secret9", HttpStatusCode.Forbidden);
        }

        [Fact]
        public void GetTunerDataBySerialGivesTheCablesTunerThroughTheSessionCookie()
        {
            var signIn = server.Send("/auth/basic", null, User);
            // The session is the name=value part of the single Set-Cookie header, before the first
            // ';'.
            var cookie = signIn.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
            var response = server.Send("/json/reply/GetTunerDataBySerial", new { CableSerial = "4C686E" }, cookie: cookie);
            var tuner = new JavaScriptSerializer().Deserialize<TunerInfoResult>(LicenseServer.Body(response));
            // These values come from the seeded data for cable 4C686E.
            Assert.Equal(new object[] { 2, "Tuner Alpha", 10 }, new object[] { tuner.Id, tuner.TunerName, tuner.CreditBalance });
            Assert.Equal("Initial deposit", tuner.Transactions.Single().Transaction);
        }

        [Fact]
        public void PurchaseLicenseRequestsTheLicenseAndDebitsTheTunerOnce()
        {
            var purchase = new { CableSerial = "4C774E", ModuleType = "EDC17", VIN = "WVWZZZ1KZAW000001", CreditCost = 5 };
            // Other tests in the class also buy for tuner 1, so the balance is read first rather
            // than assumed.
            var balance = Number("SELECT CreditBalance FROM Tuner WHERE Id = @p0", 1);
            Assert.Equal("License has been requested", Result("PurchaseLicense", purchase, User));
            // A second purchase with the same VIN is refused and must not debit again.
            Assert.Equal("A license for this VIN has already been requested", Result("PurchaseLicense", purchase, User));

            // Only one debit of 5 is taken, with one request at Status 0 and one journal row whose
            // Transaction is the VIN.
            Assert.Equal(balance - 5, Number("SELECT CreditBalance FROM Tuner WHERE Id = @p0", 1));
            Assert.Equal(1, Number("SELECT COUNT(*) FROM VINLicense WHERE VIN = @p0 AND TunerId = @p1 AND ModuleType = @p2 AND Status = @p3", purchase.VIN, 1, "EDC17", 0));
            Assert.Equal(1, Number("SELECT COUNT(*) FROM TransactionJournal WHERE \"Transaction\" = @p0 AND Debit = @p1", purchase.VIN, 5));
        }

        [Fact]
        public void PurchaseLicenseRefusesWithoutEnoughCredits()
        {
            var purchase = new { CableSerial = "4C78EF", ModuleType = "EDC17", VIN = "WVWZZZ1KZAW000002", CreditCost = 11 };
            // The cost of 11 exceeds tuner 5's balance of 10. The refusal leaves no license row
            // and the balance unchanged.
            Assert.Equal("Tuner does not have enough credits for the purchase", Result("PurchaseLicense", purchase, User));
            Assert.Equal(0, Number("SELECT COUNT(*) FROM VINLicense WHERE VIN = @p0", purchase.VIN));
            Assert.Equal(10, Number("SELECT CreditBalance FROM Tuner WHERE Id = @p0", 5));
        }

        [Fact]
        public void RequestNeededLicensesListsTheRequestedLicenses()
        {
            Result("PurchaseLicense", new { CableSerial = "4C83A0", ModuleType = "ME7", VIN = "WVWZZZ1KZAW000003", CreditCost = 1 }, User);
            // Every listed license has Status 0, so a completed request is never listed.
            var needed = server.Post<ResponseNeededLicenses>("RequestNeededLicenses", new { GetLicense = true }, Admin).NeededLicenses;
            var license = needed.Single(l => l.VIN == "WVWZZZ1KZAW000003");
            Assert.Equal(new object[] { 1, "ME7", 0 }, new object[] { license.TunerId, license.ModuleType, license.Status });
            Assert.All(needed, l => Assert.Equal(0, l.Status));
        }

        [Fact]
        public void UpdateLicenseStatusCompletesTheRequest()
        {
            Result("PurchaseLicense", new { CableSerial = "001E81", ModuleType = "ME7", VIN = "WVWZZZ1KZAW000004", CreditCost = 1 }, User);
            // Completing a request sets its Status to 1 and stores the LicenseUri, which drops it
            // from the needed list.
            Assert.Equal("Done", Result("UpdateLicenseStatus", new { VIN = "WVWZZZ1KZAW000004", LicenseUri = "licences/WVWZZZ1KZAW000004.lic" }));
            Assert.Equal("licences/WVWZZZ1KZAW000004.lic", server.Scalar("SELECT LicenseUri FROM VINLicense WHERE VIN = @p0 AND Status = @p1", "WVWZZZ1KZAW000004", 1));
            var needed = server.Post<ResponseNeededLicenses>("RequestNeededLicenses", new { }, Admin).NeededLicenses;
            Assert.DoesNotContain(needed, l => l.VIN == "WVWZZZ1KZAW000004");
        }

        [Fact]
        public void ReportTamperingStoresTheReportAndDeactivatesTheTuner()
        {
            var report = new { CableSerial = "4C78F0", Name = "Eve", VIN = "WVWZZZ1KZAW000005", TamperDate = "2024-05-01T10:00:00", TamperDescription = "licence file edited" };
            // Cable 4C78F0 belongs to tuner 6, which the report deactivates (AccountActive 0).
            Assert.Equal("OK", Result("ReportTampering", report, User));
            Assert.Equal(1, Number("SELECT COUNT(*) FROM ReportTampering WHERE CableSerial = @p0 AND TamperDescription = @p1", report.CableSerial, report.TamperDescription));
            Assert.Equal(1, Number("SELECT COUNT(*) FROM Tuner WHERE Id = @p0 AND AccountActive = @p1", 6, 0));
        }

        [Fact]
        public void CreateJournalEntryPostsAndRecomputesTheBalance()
        {
            // No other test in the class touches tuner 3, so the expected balance of 20 does not
            // depend on the order the tests run in.
            Assert.Equal("Done", Result("CreateJournalEntry", new { TunerId = 3, Transaction = "Top-up", Debit = 5, Credit = 15 }));
            Assert.Equal(1, Number("SELECT COUNT(*) FROM TransactionJournal WHERE TunerId = @p0 AND \"Transaction\" = @p1", 3, "Top-up"));
            Assert.Equal(20, Number("SELECT CreditBalance FROM Tuner WHERE Id = @p0", 3));
        }

        // TunerInterface adds the tuner without setting AccountActive, so it cannot buy until support activates it.
        [Fact]
        public void TunerInterfaceAddsAnInactiveTunerWithItsCableAndCredits()
        {
            var result = Result("TunerInterface", new { Name = "Tuner Zeta", CreditBalance = 20, CableSerial = "5A0001" });
            // The new tuner is found by name and balance, and only if AccountActive is 0. The
            // reply text must then carry that same id.
            var id = Number("SELECT Id FROM Tuner WHERE Name = @p0 AND CreditBalance = @p1 AND AccountActive = @p2", "Tuner Zeta", 20, 0);
            Assert.Equal("Tuner and interface added TunerID is " + id, result);
            Assert.Equal(id, Number("SELECT TunerId FROM InterfaceCable WHERE CableSerial = @p0", "5A0001"));
            // The tuner's starting credits are also written to the journal as a credit row.
            Assert.Equal(20, Number("SELECT Credit FROM TransactionJournal WHERE TunerId = @p0 AND \"Transaction\" = @p1", id, "Initial credits with purchase"));

            var purchase = new { CableSerial = "5A0001", ModuleType = "ME7", VIN = "WVWZZZ1KZAW000006", CreditCost = 1 };
            // The new cable now maps to the inactive tuner, so a purchase is refused before any
            // credit check.
            Assert.Equal("Account is not active, please contact support for assitance", Result("PurchaseLicense", purchase, User));
        }
    }
}
