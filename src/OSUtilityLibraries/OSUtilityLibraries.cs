/*
 * Plain data classes that Newtonsoft.Json binds to and from JSON, with no behaviour of their own.
 * Most members carry a JsonProperty attribute that fixes the JSON key, so a C# member name can
 * differ from its key. The types nest: UserInfo holds License items, WSMessage wraps a WSPayload,
 * and OSCompData gathers address, communication, key-figure, legal, operating-mode and person
 * records. Reference-typed members and lists stay null when their key is absent from the input.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace OSUtilityLibraries
{
    // LICENSE
    public class License
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("test")]
        public bool Test { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }
    }

    /// <summary>
    /// Roles and Licenses stay null, not empty, when the incoming JSON lacks "roles" or "licenses",
    /// so callers should null-check them before iterating.
    /// </summary>
    public class UserInfo
    {
        [JsonProperty("id")]
        public string UserID { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string Firstname { get; set; }

        [JsonProperty("lastName")]
        public string Lastname { get; set; }

        [JsonProperty("roles")]
        public List<string> Roles { get; set; }

        [JsonProperty("licenses")]
        public List<License> Licenses { get; set; }
    }

    /// <summary>
    /// The four keys are registered JWT claim names; the subject claim "sub" lands in UserID. With
    /// Newtonsoft's default settings, any other claims in the JSON are skipped rather than raising
    /// an error.
    /// </summary>
    public class JWTInfo
    {
        [JsonProperty("aud")]
        public string Aud { get; set; }

        [JsonProperty("sub")]
        public string UserID { get; set; }

        [JsonProperty("iss")]
        public string Iss { get; set; }

        [JsonProperty("jti")]
        public string JTI { get; set; }
    }

    // Export Data
    public class WSPayload
    {
        [JsonProperty("exportId")]
        public string ExportId { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("externalID")]
        public string ExternalID { get; set; }
    }

    public class WSMessage
    {
        [JsonProperty("destination")]
        public string Destination { get; set; }

        /// <summary>
        /// Payload is a public field, not a property; Newtonsoft still reads and writes public
        /// fields, so it appears as a nested object under "payload".
        /// </summary>
        [JsonProperty("payload")]
        public WSPayload Payload;
    }

    public class OSBlock
    {
        [JsonProperty("ID")]
        public string ID { get; set; }

        [JsonProperty("changeType")]
        public string ChangeType { get; set; }

        /// <summary>
        /// Check and CreateDate have no attribute, so their JSON keys are the member names "Check"
        /// and "CreateDate". CreateDate is a DateTime parsed by Newtonsoft's date handling, unlike
        /// the string CreateDate in OSExports.
        /// </summary>
        public int Check { get; set; }

        public DateTime CreateDate { get; set; }
    }

    public class OSExports
    {
        [JsonProperty("ID")]
        public int ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("buyer")]
        public string Buyer { get; set; }

        [JsonProperty("progress")]
        public int Progress { get; set; }

        /// <summary>
        /// The key is "dataSetCount" but the property is Exported. Being nullable, a missing or
        /// null value stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("dataSetCount")]
        public int? Exported { get; set; }

        /// <summary>
        /// Price and CreateDate are kept as raw strings, so no number or date parsing happens here.
        /// </summary>
        [JsonProperty("price")]
        public string Price { get; set; }

        [JsonProperty("createDate")]
        public string CreateDate { get; set; }
    }

    // Company Data
    public class OSCompData
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        /// <summary>
        /// Keys such as "company-name" contain hyphens and cannot be C# identifiers, so these
        /// attributes are what binds them.
        /// </summary>
        [JsonProperty("company-name")]
        public string CompanyNameFull { get; set; }

        [JsonProperty("post-company-name")]
        public List<string> CompanyNameFormat { get; set; }

        [JsonProperty("founding-date")]
        public string FoundationDate { get; set; }

        /// <summary>
        /// Address, Communication, KeyFigures, Legal, OperationMode and Person are public fields;
        /// they bind like the properties and stay null when their keys are missing.
        /// </summary>
        [JsonProperty("address")]
        public OSCompAddress Address;

        [JsonProperty("communication")]
        public OSCompComm Communication;

        [JsonProperty("key-figures")]
        public OSCompKeyFigures KeyFigures;

        [JsonProperty("legal")]
        public OSCompLegal Legal;

        [JsonProperty("operating-modes")]
        public List<OSCompOperationMode> OperationMode;

        [JsonProperty("persons")]
        public List<OSPersData> Person;
    }

    // Company Address Data
    public class OSCompAddress {
        [JsonProperty("postcode")]
        public string ZipCode { get; set; }

        [JsonProperty("place")]
        public string City { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("house-number")]
        public string HouseNo { get; set; }

        [JsonProperty("house-number-extension")]
        public string HouseNoExt { get; set; }

        /// <summary>
        /// HouseNoComplete is read as its own value and is not built from HouseNo and HouseNoExt.
        /// </summary>
        [JsonProperty("house-number-combined")]
        public string HouseNoComplete { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }
    }

    // Company Communication Data
    public class OSCompComm {
        [JsonProperty("landline")]
        public string LandlineNo { get; set; }

        [JsonProperty("mobile")]
        public string MobilePhoneNo { get; set; }

        [JsonProperty("fax")]
        public string FaxNo { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("internet")]
        public string Url { get; set; }
    }

    // Company OperationMode Data
    public class OSCompOperationMode
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    // Company Legal Data
    public class OSCompLegal
    {
        [JsonProperty("legal-form")]
        public string LegalForm { get; set; }

        [JsonProperty("sales-tax-id")]
        public string SalesTaxID { get; set; }
    }

    // Company Key Data
    public class OSCompKeyFigures {
        [JsonProperty("sales")]
        public string SalesClass { get; set; }

        [JsonProperty("employees")]
        public string EmployeesClass { get; set; }

        [JsonProperty("share-capital")]
        public string ShareCapital { get; set; }

        [JsonProperty("type-of-practice")]
        public string TypeOfPractice { get; set; }

        /// <summary>
        /// TypeOfCare is a list while the other key figures are single strings, so its JSON value
        /// must be an array.
        /// </summary>
        [JsonProperty("type-of-care")]
        public List<string> TypeOfCare { get; set; }
    }

    // Person Data
    public class OSPersData
    {
        [JsonProperty("gender")]
        public string Gender { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("first-name")]
        public string Firstname { get; set; }

        [JsonProperty("last-name")]
        public string Lastname { get; set; }

        /// <summary>
        /// Position, Occupation and AreasOfExpertise expect JSON arrays of strings.
        /// </summary>
        [JsonProperty("positions")]
        public List<string> Position { get; set; }

        [JsonProperty("occupations")]
        public List<string> Occupation { get; set; }

        [JsonProperty("birth-date")]
        public string BirthDate { get; set; }

        [JsonProperty("birth-name")]
        public string BirthName { get; set; }

        [JsonProperty("areas-of-expertise")]
        public List<string> AreasOfExpertise { get; set; }
    }

    // Company Simple Data (Übergabe WebSelektion -> Datenübernahme)
    public class OSCompSimpleData
    {
        /// <summary>
        /// No attributes here, so ID and CompanyName serialize under their member names.
        /// </summary>
        public int ID { get; set; }

        public string CompanyName { get; set; }
    }
}
