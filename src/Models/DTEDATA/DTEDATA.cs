/*
 * Plain property bags for the decrypted JSON payload that BaseController.CheckAccess deserializes
 * into DTEDATA2 with JavaScriptSerializer. Property names must match the JSON keys exactly as
 * written, including the "__c" suffixes and the lower-case "attributes", "type" and "url", or the
 * values stay at their defaults. Nested objects mirror the JSON nesting: DTEDATA2 holds User, User
 * holds Contact and Profile, and Contact holds Account with its BillingAddress.
 */
using System.Collections.Generic;

namespace IframeMidetec.Models.DTEDATA
{
    /// <summary>
    /// AwardPoints is typed object so it can accept a number, a string or null from the JSON
    /// without a type error.
    /// </summary>
    public class Other
    {
        public object AwardPoints { get; set; }
    }

    /// <summary>
    /// Point values use double and int. A JSON value that cannot convert to these types makes
    /// deserialization fail instead of leaving a default.
    /// </summary>
    public class Configuration
    {
        public double MIDETEC_ExternalStatusPoints__c { get; set; }
        public int MIDETEC_ExternalAwardPoints__c { get; set; }
        public string Id { get; set; }
        public string MIDETEC_IFrameTradeProgram__c { get; set; }
        public string MIDETEC_IFrameReasonType__c { get; set; }
        public string MIDETEC_DefaultReasonDescription__c { get; set; }
    }

    public class Attributes
    {
        public string type { get; set; }
        public string url { get; set; }
    }

    public class RelatedAccount
    {
        public Attributes attributes { get; set; }
        public string AccountId { get; set; }
        public string Id { get; set; }
    }

    public class BillingAddress
    {
        public string city { get; set; }
        public string country { get; set; }
        public string countryCode { get; set; }
        /// <summary>
        /// Fields typed object hold whatever the serializer produces for that key, including null,
        /// so readers must check the runtime type before using them.
        /// </summary>
        public object geocodeAccuracy { get; set; }
        public object latitude { get; set; }
        public object longitude { get; set; }
        public string postalCode { get; set; }
        public object state { get; set; }
        public object stateCode { get; set; }
        public string street { get; set; }
    }

    public class Account
    {
        public Attributes attributes { get; set; }
        public BillingAddress BillingAddress { get; set; }
        public string MIDETEC_Account_Id__c { get; set; }
        public string MIDETEC_AccountNumber__c { get; set; }
        public string MIDETEC_AssignedTerritories__c { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
    }

    public class Contact
    {
        public Attributes attributes { get; set; }
        public string AccountId { get; set; }
        public string MIDETEC_Contact_Id__c { get; set; }
        public bool MIDETEC_HasMotivationProgram__c { get; set; }
        public string Market_Internal_System_ID__c { get; set; }
        public double MIDETEC_StatusPoints__c { get; set; }
        public string Id { get; set; }
        public Account Account { get; set; }
    }

    public class Profile
    {
        public Attributes attributes { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// ContactId here is the value that CheckAccess requires to be non-null before granting access.
    /// </summary>
    public class User
    {
        public Attributes attributes { get; set; }
        public string ContactId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string Id { get; set; }
        public string LanguageLocaleKey { get; set; }
        public string LastName { get; set; }
        public string ProfileId { get; set; }
        public Contact Contact { get; set; }
        public Profile Profile { get; set; }
    }

    /// <summary>
    /// Root of the payload. Any key missing from the JSON leaves its property null, or zero for
    /// numbers, and does not raise an error.
    /// </summary>
    public class DTEDATA2
    {
        public string Timestamp { get; set; }
        public string Origin { get; set; }
        public Other Other { get; set; }
        public Configuration Configuration { get; set; }
        /// <summary>
        /// Declared as IList so the serializer can fill it from a JSON array.
        /// </summary>
        public IList<RelatedAccount> RelatedAccounts { get; set; }
        public User User { get; set; }
    }
}
