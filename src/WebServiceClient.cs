/*
 * Calls the remote licence service synchronously, blocking on each HTTP request. Every public
 * method goes through Post, which resets Message, sends the arguments and copies the reply's
 * matching fields onto this instance. The properties persist between calls on the same instance. A
 * reply that omits a field therefore leaves the value from an earlier call, or the type default on
 * a fresh instance.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;

namespace GalvaLor
{
    /// <summary>
    /// Client of the licence web service, whose address is the setting GALVALOR_LICENSING_URL.
    /// Each method posts its arguments as JSON to the address followed by the method name; the
    /// reply's Message is empty on success, and its other fields fill the properties below.
    /// </summary>
    public class WebServiceClient
    {
        /// <summary>
        /// Static, so all instances share one HttpClient and its connection pool.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public string Message { get; set; }
        public string CurrentVersion { get; set; }
        public string ProductFeatures { get; set; }
        public bool IsSupported { get; set; }
        public string LastOperaVersion { get; set; }
        public decimal LicensedUsers { get; set; }
        public decimal MaxEmployees { get; set; }
        public DateTime ProductExpiryDate { get; set; }
        public string LatestNews { get; set; }
        public string WebFolder { get; set; }
        public string ZipFileName { get; set; }

        public string ActivateProduct(string product, string licence, string platform, string inputBy, string operaVersion, string productVersion, decimal users)
        {
            // The anonymous object's member names become the JSON keys, for example
            // {"product":…,"licence":…,"users":…} posted to the base address plus
            // "/ActivateProduct".
            return Post(new { product, licence, platform, inputBy, operaVersion, productVersion, users });
        }

        public string CheckCachedActivation(string licence, string product)
        {
            return Post(new { licence, product });
        }

        public bool CheckLicensedUsers(string licence, string platform, decimal users)
        {
            // True only when Message comes back empty or whitespace. A transport or parse failure
            // puts the exception text into Message, so it gives false.
            return string.IsNullOrWhiteSpace(Post(new { licence, platform, users }));
        }

        public string GetActivationDetails(string product, string licence, string platform)
        {
            return Post(new { product, licence, platform });
        }

        public string GetCallarexLatestNews(string product)
        {
            return Post(new { product });
        }

        public string GetCurrentVersion(string product)
        {
            return Post(new { product });
        }

        public DateTime GetExpiryDate(string product, string licence, string platform)
        {
            // Post's result is ignored here. After a failure this returns the earlier
            // ProductExpiryDate, or DateTime.MinValue on a fresh instance, so check Message to
            // tell the difference.
            Post(new { product, licence, platform });
            return ProductExpiryDate;
        }

        public string GetFeatures(string licence, string platform, string product)
        {
            Post(new { licence, platform, product });
            return ProductFeatures;
        }

        public string GetLastOperaVersionSupported(string product, string licence, string platform)
        {
            Post(new { product, licence, platform });
            return LastOperaVersion;
        }

        public string GetPromotedProducts(string licence)
        {
            return Post(new { licence });
        }

        public bool IsProductSupported(string product, string licence, string platform)
        {
            // On failure IsSupported keeps its earlier value, which is false on a fresh instance.
            Post(new { product, licence, platform });
            return IsSupported;
        }

        /// <summary>Posts the arguments to the method of the caller's name; a service that cannot be reached gives its error as Message.</summary>
        private string Post(object arguments, [CallerMemberName] string method = "")
        {
            // Cleared first because PopulateObject sets only the fields present in the reply. A
            // successful reply without Message therefore leaves it empty.
            Message = string.Empty;
            try
            {
                using (StringContent content = new StringContent(JsonConvert.SerializeObject(arguments), Encoding.UTF8, "application/json"))
                {
                    // If the setting is unset, the address becomes just "/" plus the method name.
                    // HttpClient rejects that relative address, and the error lands in Message.
                    // The HTTP status is not checked, so the body of an error response is still
                    // read.
                    HttpResponseMessage response = Http.PostAsync(Environment.GetEnvironmentVariable("GALVALOR_LICENSING_URL") + "/" + method, content).GetAwaiter().GetResult();
                    // Json.NET matches reply fields to properties regardless of case. A body that
                    // is not JSON throws and is caught below.
                    JsonConvert.PopulateObject(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), this);
                }
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
            return Message;
        }
    }
}
