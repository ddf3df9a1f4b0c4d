/*
 * Name, company, address and phone fields of a user, as camelCase JSON. Names, company and phone
 * number are Required.Always, so Newtonsoft.Json throws if one is null when writing, or missing or
 * null when reading.
 */
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    public class UpdateUserParameters
    {
        [JsonProperty(PropertyName = "firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "lastName", Required = Required.Always)]
        public string LastName { get; set; }

        [JsonProperty(PropertyName = "company", Required = Required.Always)]
        public string Company { get; set; }

        /// <summary>
        /// The five address parts are optional; a null one is left out of the output entirely
        /// rather than written as null.
        /// </summary>
        [JsonProperty(PropertyName = "companyStreet", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyStreet { get; set; }

        [JsonProperty(PropertyName = "companyStreetNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyStreetNumber { get; set; }

        [JsonProperty(PropertyName = "companyPostalCode", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyPostalCode { get; set; }

        [JsonProperty(PropertyName = "companyCity", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyCity { get; set; }

        [JsonProperty(PropertyName = "companyCountry", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyCountry { get; set; }

        /// <summary>
        /// Required like the name fields, so leaving it null makes serialization throw.
        /// </summary>
        [JsonProperty(PropertyName = "phoneNumber", Required = Required.Always)]
        public string PhoneNumber { get; set; }

    }
}
