/*
 * Starts the service when the application starts. The app host registers ServiceStack basic
 * authentication backed by an OrmLite user repository on SQL Server, an in-memory cache for
 * sessions, and the connection factory that LicenseService receives. Configure then rebuilds the
 * auth tables and the license tables from scratch and seeds them, so every start begins from the
 * same accounts, tuners, cables and opening balances and discards what was stored before. The
 * seeded journal amounts equal the seeded tuner balances, so a balance recomputed from the journal
 * stays consistent with the starting figures.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Funq;
using ServiceStack.CacheAccess;
using ServiceStack.CacheAccess.Providers;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.WebHost.Endpoints;
using LicenseService.App_Start;
using ServiceStack.Configuration;
using ServiceStack.ServiceClient.Web;

namespace LicenseService
{
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Runs once per application domain; Init calls Configure below before any request is
        /// served.
        /// </summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            new LicenseServiceAppHost().Init();
        }

        /// <summary>
        /// The base constructor scans the given assembly for services, which is how LicenseService
        /// and its request types are found.
        /// </summary>
        public class LicenseServiceAppHost : AppHostBase
        {
            //Tell ServiceStack the name and where to find your web services
            public LicenseServiceAppHost()
                : base("License Services", typeof(LicenseService).Assembly)
            {
            }

            public override void Configure(Container container)
            {
                // SQL Server connection string from the ConnectionInfo app setting; it feeds both
                // the user repository and the license tables.
                String connectionInfo = ConfigurationManager.AppSettings["ConnectionInfo"];

                var dbFactory = new OrmLiteConnectionFactory(connectionInfo, SqlServerDialect.Provider);

                // Sessions are created as CustomUserSession, and the only provider checks HTTP
                // Basic credentials against the IUserAuthRepository registered below.
                Plugins.Add(new AuthFeature(() => new CustomUserSession(),
                    new IAuthProvider[] {
                        new BasicAuthProvider()
                    }));

                // Exposes ServiceStack's registration service, which writes new users into the
                // same repository.
                Plugins.Add(new RegistrationFeature());

                // Sessions live in process memory, so they are lost when the application restarts
                // and are not shared between servers.
                container.Register<ICacheClient>(new MemoryCacheClient());
                var userRep = new OrmLiteAuthRepository(dbFactory);
                container.Register<IUserAuthRepository>(userRep);

                // Each seeded user gets a salt and hash computed from its matching Password.* app
                // setting; the pair is set on the UserAuth, and the plain password is also passed
                // to CreateUserAuth.
                var saltedhash = new SaltedHash();

                string salt;
                string hash;

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.admin"], out hash, out salt);
                // Drops and recreates the auth tables on every start, so users added through
                // registration do not survive a restart and the fixed Ids below start from an
                // empty table.
                userRep.DropAndReCreateTables();

                // Users with the Admin role can call the endpoints marked RequiredRole("Admin");
                // users with the lowercase user role reach only the endpoints that just require
                // authentication.
                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 1,
                    UserName = "admin",
                    DisplayName = "Admin",
                    Email = "admin@licensing.example",
                    FirstName = "Sys",
                    LastName = "Admin",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "Admin" }

                }, ConfigurationManager.AppSettings["Password.admin"]);

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.jdoe"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 2,
                    UserName = "jdoe",
                    DisplayName = "John",
                    Email = "jdoe@mail.example",
                    FirstName = "John",
                    LastName = "Doe",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "Admin" }

                }, ConfigurationManager.AppSettings["Password.jdoe"]);


                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.asmith"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 3,
                    UserName = "asmith",
                    DisplayName = "Alice",
                    Email = "asmith@mail.example",
                    FirstName = "Alice",
                    LastName = "Smith",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "user" }

                }, ConfigurationManager.AppSettings["Password.asmith"]);

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.bjones"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 4,
                    UserName = "bjones",
                    DisplayName = "Bob",
                    Email = "bjones@tuner-beta.example",
                    FirstName = "Bob",
                    LastName = "Jones",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "user" }

                }, ConfigurationManager.AppSettings["Password.bjones"]);

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.cbrown"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 5,
                    UserName = "cbrown",
                    DisplayName = "Carol",
                    Email = "cbrown@tuner-gamma.example",
                    FirstName = "Carol",
                    LastName = "Brown",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "user" }

                }, ConfigurationManager.AppSettings["Password.cbrown"]);

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.dwilson"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 6,
                    UserName = "dwilson",
                    DisplayName = "Dave",
                    Email = "dwilson@mail.example",
                    FirstName = "Dave",
                    LastName = "Wilson",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "user" }

                }, ConfigurationManager.AppSettings["Password.dwilson"]);

                saltedhash.GetHashAndSaltString(ConfigurationManager.AppSettings["Password.eclark"], out hash, out salt);

                userRep.CreateUserAuth(new UserAuth
                {
                    Id = 7,
                    UserName = "eclark",
                    DisplayName = "Eve",
                    Email = "eclark@mail.example",
                    FirstName = "Eve",
                    LastName = "Clark",
                    Salt = salt,
                    PasswordHash = hash,
                    Roles = new List<string> { "user" }

                }, ConfigurationManager.AppSettings["Password.eclark"]);


                // Routes requests for Tuner to /LicenseService, and binds the optional path
                // segment to Tuner.Name.
                Routes.Add<Tuner>("/LicenseService")
                    .Add<Tuner>("/LicenseService/{Name}");// Service activity endpoints

                // Registered so the container can fill LicenseService.DbConnectionFactory, which
                // every service method uses to open its own connection.
                container.Register<IDbConnectionFactory>(dbFactory); 

                var dbConn = dbFactory.OpenDbConnection(); 
                // Tables that reference Tuner are dropped before Tuner, and Tuner is created first
                // below, so the foreign keys from the References attributes always point at an
                // existing table.
                dbConn.DropTable<InterfaceCable>();
                dbConn.DropTable<TransactionJournal>();
                dbConn.DropTable<VINLicense>();
                dbConn.DropTable<ReportTampering>();
                dbConn.DropTable<Tuner>();

                dbConn.CreateTable<Tuner>();
                dbConn.CreateTable<InterfaceCable>();
                dbConn.CreateTable<TransactionJournal>();
                dbConn.CreateTable<VINLicense>();
                dbConn.CreateTable<ReportTampering>();

                // Ids are given explicitly so the cables and journal rows below can refer to them;
                // as seeded, tuners 3 and 4 get no cable, so no cable-serial lookup in
                // LicenseService reaches them.
                dbConn.Insert<Tuner>(new Tuner { Id = 1, CreditBalance = 100, Name = "Test Tuner", AccountActive = true });
                dbConn.Insert<Tuner>(new Tuner { Id = 2, CreditBalance = 10, Name = "Tuner Alpha", AccountActive = true });
                dbConn.Insert<Tuner>(new Tuner { Id = 3, CreditBalance = 10, Name = "Tuner Beta", AccountActive = true });
                dbConn.Insert<Tuner>(new Tuner { Id = 4, CreditBalance = 25, Name = "Tuner Gamma", AccountActive = true });
                dbConn.Insert<Tuner>(new Tuner { Id = 5, CreditBalance = 10, Name = "Tuner Delta", AccountActive = true });
                dbConn.Insert<Tuner>(new Tuner { Id = 6, CreditBalance = 10, Name = "Tuner Epsilon", AccountActive = true });

                // CableSerial has a unique index, so each serial may appear only once; with the
                // row further down, tuner 1 owns three cables.
                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C774E", TunerId = 1 });
                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C83A0", TunerId = 1 });

                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C686E", TunerId = 2 });
                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C82AC", TunerId = 2 });

                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C78EF", TunerId = 5 });
                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "4C78F0", TunerId = 6 });

                dbConn.Insert<InterfaceCable>(new InterfaceCable { CableSerial = "001E81", TunerId = 1 });

                // Each opening credit equals that tuner's seeded CreditBalance. For example, tuner
                // 4 has 25 and one credit of 25, so recomputing Sum(Credit) - Sum(Debit) gives
                // back the same figure.
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 1, Transaction = "Initial deposit", Debit = 0, Credit = 100, TimeStamp = DateTime.Now });
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 2, Transaction = "Initial deposit", Debit = 0, Credit = 10, TimeStamp = DateTime.Now });
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 3, Transaction = "Initial deposit", Debit = 0, Credit = 10, TimeStamp = DateTime.Now });
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 4, Transaction = "Initial deposit", Debit = 0, Credit = 25, TimeStamp = DateTime.Now });
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 5, Transaction = "Initial deposit", Debit = 0, Credit = 10, TimeStamp = DateTime.Now });
                dbConn.Insert<TransactionJournal>(new TransactionJournal { TunerId = 6, Transaction = "Initial deposit", Debit = 0, Credit = 10, TimeStamp = DateTime.Now });
                // The connection is used only for seeding and is closed here once all inserts have
                // run.
                dbConn.Dispose();
            }
        }

    }
}
