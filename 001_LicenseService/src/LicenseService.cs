/*
 * Defines the OrmLite tables for tuners, cables, the credit journal, license requests and
 * tampering reports, the request and response types, and the service that handles them. Credits
 * are kept as a journal: each purchase or admin entry inserts a TransactionJournal row, then
 * rewrites Tuner.CreditBalance as that tuner's credits minus debits. A purchase inserts a
 * VINLicense with Status 0; the license maker lists pending rows and later sets Status 1 with a
 * Uri. Tuner-facing calls identify the caller by cable serial, mapped to a tuner through
 * InterfaceCable.
 */
using System;
using System.Linq;
using ServiceStack.OrmLite;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using System.ComponentModel;
using ServiceStack.DataAnnotations;
using System.Data;
using Funq;

using LicenseService.App_Start;

namespace LicenseService
{
    /// <summary>
    /// Service result that will contain and error message if there is once.
    /// </summary>
    public class TunerResponse
    {
        /// <summary>
        /// Holds a plain status or error text; every handler except the two data queries answers
        /// with this type.
        /// </summary>
        public string Result { get; set; }
    }

    /// <summary>
    /// Database table
    /// </summary>
    [Description("Table used to store Tuner records")]
    public class Tuner
    {
        [AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A stored balance that is rewritten from TransactionJournal after each journal insert;
        /// PurchaseLicense compares the cost against it.
        /// </summary>
        public int CreditBalance { get; set; }
        /// <summary>
        /// Set to false by a tampering report on any of the tuner's cables; PurchaseLicense refuses
        /// tuners whose flag is false.
        /// </summary>
        public bool AccountActive { get; set; }
    }

    /// <summary>
    /// Database table
    /// </summary>
    [Description("Table used to store license records")]
    public class VINLicense
    {
        [AutoIncrement]
        public int Id { get; set; }
        [References(typeof(Tuner))]
        public int TunerId { get; set; }
        public string ModuleType { get; set; }
        public string VIN { get; set; }
        /// <summary>
        /// 0 while the license is awaited and 1 once UpdateLicenseStatus has set LicenseUri;
        /// RequestNeededLicenses returns only rows with 0.
        /// </summary>
        public int Status { get; set; }
        public string LicenseUri { get; set; }
    }

    /// <summary>
    /// Database table
    /// </summary>
    [Description("Table used to store cable records")]
    public class InterfaceCable
    {
        [AutoIncrement]
        public int Id { get; set; }
        [References(typeof(Tuner))]
        public int TunerId { get; set; }
        /// <summary>
        /// Unique, so a serial maps to at most one tuner; the tuner-facing requests rely on this to
        /// find the caller.
        /// </summary>
        [Index(Unique = true)]
        public string CableSerial { get; set; }
    }

    /// <summary>
    /// Used by admin Program to add both a cable and Tuner
    /// </summary>
    [Description("Used by Admin program to add both cables and Tuner at the same time")]
    public class TunerInterface
    {
        public string Name { get; set; }
        public int CreditBalance { get; set; }
        public string CableSerial { get; set; }
    }

    /// <summary>
    /// Database table
    /// </summary>
    [Description("Table used to store accounting transactions")]
    public class TransactionJournal
    {
        [AutoIncrement]
        public int Id { get; set; }
        [References(typeof(Tuner))]
        public int TunerId { get; set; }
        public string Transaction { get; set; }
        public int Debit { get; set; }
        public int Credit { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Database table
    /// </summary>
    public class SendLog 
    {
        [AutoIncrement]
        public int Id { get; set; }
        public string Comments { get; set; }
        public DateTime TimeStamp { get; set; }
        public string LogContents { get; set; }
    }

    /// <summary>
    /// Used to purchase a license
    /// </summary>
    [Description("Used used by Pro tuner software to purchase a license")]
    public class PurchaseLicense
    {
        [AutoIncrement]
        public int Id { get; set; }
        public string CableSerial { get; set; }
        public string ModuleType { get; set; }
        public string VIN { get; set; }
        /// <summary>
        /// Supplied by the caller and checked only against the balance; it becomes the debit amount
        /// in the journal.
        /// </summary>
        public int CreditCost { get; set; }
    }

    /// <summary>
    /// Used to get the account data used on the Account Tab in the Pro Tuner software.
    /// </summary>
    [Description("Used to request the info used in the Account tab in the Pro Tuner software")]
    public class GetTunerDataBySerial
    {
        public string CableSerial { get; set; }
    }

    /// <summary>
    /// Used to return tuner info that the Account Tab needs
    /// </summary>
    [Description("Used to populate Account tab in the Pro Tuner software")]
    public class TunerInfoResult
    {
        public int Id { get; set; }
        public string TunerName { get; set; }
        public int CreditBalance { get; set; }
        public TransactionJournal[] Transactions { get; set; }
    }

    /// <summary>
    /// Used to create credits or debits to an account
    /// </summary>
    [Description("Used by admin tool to post credits or debits to Tuners account")]
    public class CreateJournalEntry
    {
        public int TunerId { get; set; }
        public string Transaction { get; set; }
        public int Debit { get; set; }
        public int Credit { get; set; }
    }

    /// <summary>
    /// Requests needed Licenses
    /// </summary>
    [Description("Service used by license maker to request list of needed license")]
    public class RequestNeededLicenses
    {
        /// <summary>
        /// Not read by the handler; every request returns all pending licenses.
        /// </summary>
        public bool GetLicense { get; set; }
    }

    /// <summary>
    /// Download needed licenses
    /// </summary>
    [Description("Service used by license maker to download list for needed license")]
    public class ResponseNeededLicenses
    {
        public VINLicense[] NeededLicenses { get; set; }
    }

    /// <summary>
    /// Upload license for a VIN
    /// </summary>
    [Description("Used by license maker to upload license file and set status of license request")]
    public class UpdateLicenseStatus
    {
        public string VIN { get; set; }
        public string LicenseUri { get; set; }
    }

    /// <summary>
    /// Tampering report
    /// </summary>
    [Description("Service to report the tampering of license Files, or executable")]
    public class ReportTampering
    {
        [AutoIncrement]
        public int id { get; set; }
        public string CableSerial { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string EMail { get; set; }
        public string IpAddress { get; set; }
        public string VIN { get; set; }
        public string ModuleId { get; set; }
        public DateTime TamperDate { get; set; }
        public string TamperDescription { get; set; }
    }


    /// <summary>
    /// ServiceStack picks the Post overload by request type. Authenticate requires a session signed
    /// in through basic auth, and RequiredRole("Admin") further limits the admin-tool and
    /// license-maker calls to that role.
    /// </summary>
    public class LicenseService: Service
    {
        /// <summary>
        /// Filled by the container from the factory registered at startup; each handler opens and
        /// disposes its own connection.
        /// </summary>
        public IDbConnectionFactory DbConnectionFactory { get; set; }
        /// <summary>
        /// Service to get needed licenses
        /// </summary>
        /// <param name="requestNeededLicenses">Service request will list all the VIN's needing license and Uri of file to send</param>
        [Authenticate]
        [RequiredRole("Admin")]
        public object Post(RequestNeededLicenses requestNeededLicenses)
        {
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // Status 0 marks requests still waiting for a license file.
                var NeededLicenses = db.Select<VINLicense>("Status={0}", 0);

                return new ResponseNeededLicenses { NeededLicenses = NeededLicenses.ToArray() };
            };
        }

        [Authenticate]
        [RequiredRole("Admin")]
        public object Post(UpdateLicenseStatus updateLicenseStatus)
        {
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // Matches on VIN alone, so every request row for that VIN, whichever tuner placed
                // it, is set to Status 1 with the same Uri.
                db.Update<VINLicense>("Status = 1, LicenseUri = {0}".SqlFormat(updateLicenseStatus.LicenseUri), "VIN={0}".SqlFormat(updateLicenseStatus.VIN));
            }

            return new TunerResponse() { Result = "Done" };           
        }
        
        /// <summary>
        /// This service stores the tampering report and deactivates the account of the tuner that owns the reported cable
        /// </summary>
        /// <param name="reportTampering">Class defined from client</param>
        [Authenticate]
        public object Post(ReportTampering reportTampering)
        {
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // Only TunerId is selected, because that is all the update below needs. With an
                // unknown serial, thisCable is null, so the report row is still written but
                // reading TunerId then throws.
                InterfaceCable thisCable = db.QuerySingle<InterfaceCable>("Select TunerId FROM InterfaceCable WHERE CableSerial = {0}".SqlFormat(reportTampering.CableSerial));
                db.Insert<ReportTampering>(reportTampering);
                 
                // Deactivates the owning tuner; from then on, PurchaseLicense answers with the
                // inactive-account message for every cable of that tuner.
                db.Update<Tuner>("AccountActive='false'", "Id=" + thisCable.TunerId );
             
            }

             return new TunerResponse() { Result = "OK" };            
        }

        [RequiredRole("Admin")]
        [Authenticate]
        public object Post(CreateJournalEntry createJournalEntry)
        {
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // The entry is written as given, with no check against the current balance; the
                // balance that follows is whatever the journal sums to.
                db.Insert<TransactionJournal>(
                     new TransactionJournal()
                     {
                         TunerId = createJournalEntry.TunerId,
                         Transaction = createJournalEntry.Transaction,
                         Debit = createJournalEntry.Debit,
                         Credit = createJournalEntry.Credit,
                         TimeStamp = DateTime.Now

                     });

                // Recomputes the balance from the whole journal instead of adding to it, so
                // journal rows with a credit of 100 and a debit of 30 give 70. The insert just
                // above guarantees that the grouped subquery finds a row.
                string SQL = "UPDATE Tuner Set CreditBalance = (SELECT Sum([Credit]) - Sum([Debit]) as 'Balance' " +
                    "FROM [LicenseService].[dbo].[TransactionJournal] WHERE TunerId = " + createJournalEntry.TunerId.ToString() +
                    " GROUP BY [TunerId]) where id = " + createJournalEntry.TunerId.ToString();

                db.ExecuteSql(SQL);

            }

            return new TunerResponse() { Result = "Done" };            
        }

        [RequiredRole("Admin")]
        [Authenticate]
        /// <summary>
        /// Creates a Tuner an linear cable pair
        /// </summary>
        /// <param name="tunerInterface"></param>
        /// <returns>Tuner Id</returns>
        public object Post(TunerInterface tunerInterface)    
        {
            int tunerId;
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // The tuner starts with a balance of 0; any opening credit goes through the
                // journal below so that the balance and the journal agree.
                db.Insert<Tuner>(new Tuner { Name = tunerInterface.Name, CreditBalance = 0 });

                // The new tuner's Id links the cable and journal row to it; the long returned here
                // is narrowed to int.
                tunerId = (int)db.GetLastInsertId();

                // The unique index on CableSerial rejects a serial already in use, but only after
                // the tuner row above has been written.
                db.Insert<InterfaceCable>(new InterfaceCable {  CableSerial = tunerInterface.CableSerial, TunerId = tunerId });

                // A zero or negative opening amount writes no journal row and leaves CreditBalance
                // at 0.
                if (tunerInterface.CreditBalance > 0)
                {
                    
                    //Create a transaction journal 
                    db.Insert<TransactionJournal>(new TransactionJournal
                    {
                        Credit = tunerInterface.CreditBalance,
                        TunerId = tunerId,
                        Debit = 0,
                        Transaction = "Initial credits with purchase",
                        TimeStamp = DateTime.Now
                    });
                    
                    // Same recomputation as in CreateJournalEntry; with only the opening entry,
                    // the balance comes out equal to tunerInterface.CreditBalance.
                    string SQL = "UPDATE Tuner Set CreditBalance = (SELECT Sum([Credit]) - Sum([Debit]) as 'Balance' " +
                    "FROM [LicenseService].[dbo].[TransactionJournal] WHERE TunerId = " + tunerId.ToString() +
                    " GROUP BY [TunerId]) where id = " + tunerId.ToString();

                    db.ExecuteSql(SQL);
                }
                   
            }

            // The new id is reported only inside the result text, not as a separate field.
            return new TunerResponse() { Result = "Tuner and interface added TunerID is " + tunerId.ToString() };
        }

        /// <summary>
        /// Purchases a VIN license with credits.
        /// </summary>
        /// <param name="purchaseLicense">PurchaseLicense Object from Pro Tuner</param>
        [Authenticate]
        public object Post(PurchaseLicense purchaseLicense)
        {
            //Find out who is calling us, and verify that the purchase is in the Interface cable list
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                // The anonymous object becomes an equality filter on CableSerial; an unknown
                // serial leaves thisCable null, and the TunerId read that follows throws.
                InterfaceCable thisCable = db.QuerySingle<InterfaceCable>
                    (new { CableSerial = purchaseLicense.CableSerial });

                //Check to see if already a Vin license for the Tuner requesting to Purchase
                string SQL = "Select * from [dbo].[VINLicense] where VIN = {0} AND TUNERID = {1}".SqlFormat(purchaseLicense.VIN, thisCable.TunerId);

                // Null means this tuner has not yet requested this VIN. A repeat request for the
                // same VIN by the same tuner returns early without a charge, while another tuner
                // may still request that VIN.
                VINLicense thisLicense = db.QuerySingle<VINLicense>(SQL);

                //If there is already a purchase go ahead and return message
                if (thisLicense != null)
                {
                    //Nothing to do but return message, we will not delete a license
                    return new TunerResponse { Result = "A license for this VIN has already been requested" };
                }

                //Check Tuner account to make sure they have enough credits
                Tuner thisTuner = db.QuerySingle<Tuner>("SELECT * FROM Tuner WHERE ID = " + thisCable.TunerId);

                // Checked before the balance, so an inactive account gets this message even when
                // it has enough credits.
                if (!thisTuner.AccountActive)
                {
                    return new TunerResponse { Result = "Account is not active, please contact support for assitance" };
                }

                // A cost equal to the balance passes; for example, a balance of 10 and a cost of
                // 10 leaves 0 after the recomputation below.
                if (thisTuner.CreditBalance < purchaseLicense.CreditCost)
                {
                    return new TunerResponse { Result = "Tuner does not have enough credits for the purchase" };
                }
                
                //Write entry to Table
                db.Insert<VINLicense>(new VINLicense { TunerId = thisCable.TunerId, ModuleType = purchaseLicense.ModuleType, VIN = purchaseLicense.VIN, Status = 0});
             
                //Update Credit journal
                db.Insert<TransactionJournal>(new TransactionJournal { TunerId = thisCable.TunerId, Debit = purchaseLicense.CreditCost, Credit = 0, Transaction = purchaseLicense.VIN, 
                    TimeStamp = DateTime.Now });


                 // Rewrites the balance from the journal, now including the new debit. For
                 // example, seeded tuner 1 with its opening credit of 100 and a cost of 25 ends at
                 // 75.
                 SQL = "UPDATE Tuner Set CreditBalance = (SELECT Sum([Credit]) - Sum([Debit]) as 'Balance' " +
                    "FROM [LicenseService].[dbo].[TransactionJournal] WHERE TunerId = " + thisCable.TunerId.ToString() +
                    " GROUP BY [TunerId]) where id = " + thisCable.TunerId.ToString();

                db.ExecuteSql(SQL);
            }

            return new TunerResponse { Result = "License has been requested" };
        }

        [Authenticate]
        public object Post(GetTunerDataBySerial cableInfo)
        {
            using (IDbConnection db = DbConnectionFactory.OpenDbConnection())
            {
                
                // Same serial-to-tuner lookup as in PurchaseLicense; an unknown serial leaves
                // thisCable null, and the next line throws.
                InterfaceCable thisCable = db.QuerySingle<InterfaceCable>
                    (new { CableSerial = cableInfo.CableSerial });

                // Reads the balance as it was last recomputed from the journal.
                Tuner thisTuner = db.QuerySingle<Tuner>("SELECT * FROM Tuner WHERE ID = " + thisCable.TunerId);
                TunerInfoResult result = new TunerInfoResult { Id = thisTuner.Id, CreditBalance = thisTuner.CreditBalance, TunerName = thisTuner.Name};
                
                // Returns the tuner's full journal, including the opening deposit, which lets the
                // caller see how the balance was reached.
                var Transactions = db.Select<TransactionJournal>("TunerId={0}", thisTuner.Id);

                result.Transactions = Transactions.ToArray();

                return result;

            }
           
        }
    }

}
