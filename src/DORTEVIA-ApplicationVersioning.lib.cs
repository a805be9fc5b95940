/*
 * Checks for, records and downloads application versions through a remote HTTP service that uses
 * Basic authentication. Each public method builds a URL from the shared base address and a route
 * template, sends one blocking GET with a new HttpClient, and turns the reply into a bool or a
 * LatestVersion. Every exception is caught and turned into a fallback result. Both
 * UsingLatestVersion overloads go through GetVersionDetails, and its JSON body is parsed by the
 * LatestVersion constructor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaldeBex.lib
{
    public static class Versioning
    {
        /// <summary>
        /// Read once when the class is first used, so later changes to the environment variable are
        /// not seen while the process runs.
        /// </summary>
        private static string Creds = Environment.GetEnvironmentVariable("VERSIONING_CREDS") ?? "YOUR_USERNAME:YOUR_PASSWORD";

        private static string DefaultURL = Environment.GetEnvironmentVariable("VERSIONING_URL") ?? "https://api.updates-host.example:4433";

        private static string DefaultDEVUrl = "http://api.localhost";

        /// <summary>
        /// checkForUpdateAPI ends with a slash, so GetVersionDetails can append the optional
        /// returnVals number directly as a final segment.
        /// </summary>
        static string checkForUpdateAPI = "api/Applications/get/isLatestVersion/{0}/{1}/";
        static string getFilesAPI = "api/Applications/getLatestVersionCode/{0}";
        static string setApplicationVersionAPI = "api/Applications/set/{0}/{1}/{2}/{3}/";

        public static bool SetCurrentVersion(int appId, string userId, string PCName, string version)
        {
            bool result = true;
            // Built fresh for each call from Creds, which holds user:password text.
            var creds = "Basic " + Base64Encode(Creds);
            try
            {
                using (var client = new HttpClient())
                {
                    // The user, PC name and version are escaped so that slashes or spaces in them
                    // stay inside a single path segment.
                    string apiCall = DefaultURL + "/" + string.Format(setApplicationVersionAPI, appId, Uri.EscapeDataString(userId),  Uri.EscapeDataString(PCName), Uri.EscapeDataString(version));
                    client.BaseAddress = new Uri(apiCall);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("Authorization", creds);

                    // Blocks the caller until the response arrives.
                    HttpResponseMessage response = client.GetAsync(apiCall).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var task = response.Content.ReadAsStringAsync();
                        task.Wait();
                        // Quotes are stripped and case is ignored, so both a JSON string "success"
                        // and a raw Success count; any other reply gives false.
                        string retVal = task.Result.ToUpper().Replace("\"", "");
                        if (retVal != "SUCCESS")
                            result = false;
                    }
                    else
                        result = false;
                }

            }
            catch (Exception)
            {
                // A bad URL, network error or timeout reports false instead of throwing.
                result = false;
            }
            return result;

        }

        /// <summary>
        /// Passing -1 makes GetVersionDetails skip the returnVals segment.
        /// </summary>
        public static LatestVersionMin UsingLatestVersion(int appId, string yourVersion)
        {
            var data = GetVersionDetails(appId, yourVersion, -1);
            return new LatestVersionMin()
            {
                AppId = appId,
                UsingLatest = data.UsingLatest
            };
        }

        /// <summary>
        /// For example, appId 5, version "1.2" and returnVals 3 produce the route
        /// .../isLatestVersion/5/1.2/3.
        /// </summary>
        public static LatestVersion UsingLatestVersion(int appId, string yourVersion, int returnVals)
        {
            return GetVersionDetails(appId, yourVersion, returnVals);
        }

        private static LatestVersion GetVersionDetails(int appId, string yourVersion, int returnVals)
        {
            // A non-success status leaves this default in place, so the caller is told it is up to
            // date and the other fields keep their defaults.
            LatestVersion results = new LatestVersion()
            {
                UsingLatest = true,
                AppId = appId
            };

            var creds = "Basic " + Base64Encode(Creds);

            try
            {
                using (var client = new HttpClient())
                {
                    string apiCall = DefaultURL + "/" + string.Format(checkForUpdateAPI, appId, Uri.EscapeDataString(yourVersion));
                    if (returnVals != -1)
                        apiCall += returnVals;
                    client.BaseAddress = new Uri(apiCall);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("Authorization", creds);

                    HttpResponseMessage response = client.GetAsync(apiCall).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var task = response.Content.ReadAsStringAsync();
                        task.Wait();
                        // If parsing throws, results still holds the default instance, and the
                        // catch below returns it.
                        results = new LatestVersion(task.Result);
                    }

                }

            }
            catch (Exception)
            {
                results.UsingLatest = true;
            }
            return results;
        }

        public static bool DownloadNewVersionFile(int appId, string filePath, string fileName)
        {
            bool result = false;
            var creds = "Basic " + Base64Encode(Creds);

            try
            {
                using (var client = new HttpClient())
                {
                    // No version is sent, so the server chooses which build to return for the
                    // appId.
                    string apiCall = DefaultURL + "/" + string.Format(getFilesAPI, appId);
                    client.BaseAddress = new Uri(apiCall);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                    client.DefaultRequestHeaders.Add("Authorization", creds);

                    HttpResponseMessage response = client.GetAsync(apiCall).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var task = response.Content.ReadAsByteArrayAsync();
                        task.Wait();
                        // The path and name are joined without a separator, so filePath must end
                        // with one. An existing file is overwritten.
                        File.WriteAllBytes(filePath + fileName, task.Result);
                        result = true;
                    }

                }

            }
            catch (Exception)
            {
                // Errors while writing the file also end up here.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The text is encoded as UTF-8 and then Base64, so "a:b" becomes "YTpi".
        /// </summary>
        private static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public class LatestVersionMin
        {
            public int AppId { get; set; }
            public bool UsingLatest { get; set; }
        }

        public class LatestVersion
        {
            public int AppId { get; set; }
            public bool UsingLatest { get; set; }
            public bool Mandatory { get; set; }
            public DateTime DateReleased { get; set; }
            public string AppName { get; set; }
            public string Notes { get; set; }

            /// <summary>
            /// AppId and UsingLatest use direct casts, so a missing value throws. Mandatory and
            /// DateReleased use TryParse, so bad or missing text gives false and DateTime.MinValue.
            /// </summary>
            public LatestVersion(string json)
            {
                var results = JObject.Parse(json);

                this.AppId = (int)results["AppId"];
                this.UsingLatest = (bool)results["UsingLatest"];
                Boolean tempMandatory;
                Boolean.TryParse((string)results["Mandatory"], out tempMandatory);
                this.Mandatory = tempMandatory;
                DateTime tempDateReleased;
                // The invariant culture keeps date parsing independent of the machine's locale.
                DateTime.TryParse((string)results["DateReleased"], CultureInfo.InvariantCulture, DateTimeStyles.None, out tempDateReleased);
                this.DateReleased = tempDateReleased;
                this.AppName = (string)results["AppName"];
                this.Notes = (string)results["Notes"];

                // A null name or notes value becomes an empty string, so callers can read these
                // fields without null checks.
                if (this.AppName == null)
                    this.AppName = "";
                if (this.Notes == null)
                    this.Notes = "";
            }

            public LatestVersion()
            {

            }


        }

    }
}
