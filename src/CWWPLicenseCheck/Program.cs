/*
 * Command-line licence check for the CaseWare host application. It reads this install's
 * registration codes from the registry, works out which licences the authorisation code holds, and
 * prints a JSON map of flags on standard output for the caller to read. The first argument is a
 * '~'-separated string that picks a mode; besides the default full check, the modes store supplied
 * licence data, replay the offline check, or print the server's licence list. When any of six
 * connectivity probes succeeds and the licence server answers, Main fetches licence data, may
 * auto-allocate free licences, and caches the response AES-encrypted under roaming AppData. When
 * offline, the cache's write time and a shared timestamp file bound a 5-day grace period; after
 * that, every licence lookup runs against an empty list.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaseWare;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net;


namespace CWWPLicenseCheck
{
    /// <summary>
    /// Holds the whole check as static members. The file paths, auth code, key and API address are
    /// process-wide statics shared by every helper, so Main must set them before any helper that
    /// reads them runs.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Encrypted cache of the last licence server response. Its last-write time is what the
        /// offline grace period is measured from, so every SaveLicense call restarts the 5-day
        /// window.
        /// </summary>
        private static readonly string LicenseFilePath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "app_license.dat");
        /// <summary>
        /// Placeholder written with an encrypted empty string on the first offline run when no
        /// cache exists. If it exists without the main file, the temporary grace branch is chosen,
        /// and its write time bounds that grace.
        /// </summary>
        private static readonly string LicenseFilePathTemp =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "app_license_temp.dat");
        /// <summary>
        /// Round-trip ('o' format) timestamp of the last successful offline age check.
        /// CheckLicenseFileAge and CheckLicenseFileAgeTemp both use it, and a stored value later
        /// than the current clock fails either check.
        /// </summary>
        private static readonly string LicenseFilePathTempTime =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "license_timestamp.dat");
        /// <summary>
        /// Upper-cased registry authorisation code. It is sent in API paths and compared against
        /// each licence's authorisationCode, which TryGetIsAllocated and GetUnassignedLicences do
        /// case-sensitively.
        /// </summary>
        public static string AuthCode { get; set; }
        /// <summary>
        /// Holds the same text as AuthCode and serves as the AES key text for both cache files. It
        /// must be set before SaveLicense, SaveLicenseTemp or LoadLicense runs, and a cache written
        /// under one code will not decrypt correctly under another.
        /// </summary>
        public static string EncryptionKey;
        /// <summary>
        /// Base address for the RestSharp and HttpClient licence calls, chosen in Main from the
        /// template-licensing registry flag. The connectivity probes and the usage post use
        /// ProdApiUrl instead, whatever this holds.
        /// </summary>
        public static string ApiBaseUrl;
        //Settings for where the online checks go: the host that is pinged, the web host that is probed and the licensing server
        public static readonly string PingHost = Environment.GetEnvironmentVariable("CWWP_PING_HOST") ?? "8.8.8.8";
        public static readonly string WebHost = Environment.GetEnvironmentVariable("CWWP_WEB_HOST") ?? "www.google.com";
        /// <summary>
        /// Can be overridden through CWWP_API_URL. It is used for the status probes and the usage
        /// post and, unless template licensing is on, for every licence call as well.
        /// </summary>
        public static readonly string ProdApiUrl = Environment.GetEnvironmentVariable("CWWP_API_URL") ?? "https://api.prod.licensing.example";
        /// <summary>
        /// Path of the client file to check, taken from the first '~' field. It stays null only
        /// when no argument was given, which makes Main fall back to the active client.
        /// </summary>
        public static string cwFilePath { get; set; }
        /// <summary>
        /// Mode selector from the second '~' field; an empty or unrecognised value runs the full
        /// licence check.
        /// </summary>
        public static string methodToRun { get; set; }
        /// <summary>
        /// UTF-8 text decoded from the optional Base64 third field; only the DATAFOROFFLINE mode
        /// uses it, storing it as the cache.
        /// </summary>
        public static string cvResponseData { get; set; }

        static async Task Main(string[] args)
        {
            bool bDebugFolderExists = false;
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string debugFolderPath = System.IO.Path.Combine(appPath, "debug");


            // Extra debug detail depends on a 'debug' folder beside the executable, and the folder
            // is tested before the first WriteLog call. Because WriteLog creates that folder,
            // every run after the first finds it present.
            if (Directory.Exists(debugFolderPath))
            {
                bDebugFolderExists = true;
                var debugFile = System.IO.Path.Combine(debugFolderPath, "debug.log");

                if (File.Exists(debugFile))
                {
                    // Deleting the old log here means debug.log holds only this run's entries.
                    File.Delete(debugFile);
                }

            }

            WriteLog("Start of the app");
            WriteLog("Arguments" + args.Length.ToString());
            WriteLog("Arguments" + args?.ToString());

            if (args.Length != 0)
            {
                // Example: 'C:\Clients\a.ac~OFFLINEVALIDATION~<base64>' splits into the client
                // path, the mode and Base64 data. Split always returns at least one element, so
                // the path field exists even for an empty argument.
                var paramsPassedIn = args[0].Split('~');
                
                try
                {
                    cwFilePath = paramsPassedIn[0];
                }
                catch (Exception ee)
                {
                    cwFilePath = "BLANK";
                    WriteLog("No client path passed in");
                }

                try
                {
                    // Without a second field the index throws, and the catch leaves the mode
                    // empty, which selects the full check.
                    methodToRun = paramsPassedIn[1];
                    WriteLog(methodToRun);
                }
                catch (Exception ee)
                {
                    methodToRun = "";
                }

                try
                {
                    if (paramsPassedIn.Length > 2)
                    {
                        string base64Encoded = paramsPassedIn[2];
                        // Invalid Base64 throws FormatException, which is caught below so that
                        // cvResponseData falls back to an empty string instead of ending the run.
                        byte[] decodedBytes = Convert.FromBase64String(base64Encoded);
                        cvResponseData = System.Text.Encoding.UTF8.GetString(decodedBytes);
                        WriteLog("Decoded cvResponseData: " + cvResponseData);
                    }
                    else
                    {
                        cvResponseData = "";
                        WriteLog("No Base64 data provided in paramsPassedIn[2]");
                    }
                }
                catch (Exception ee)
                {
                    cvResponseData = "";
                    WriteLog("Failed to decode Base64 cvResponseData: " + ee.Message);
                }

            }

            WriteLog("Creating WP object");
            CWApplication wpApp = new CWApplication();
            var versionSplit = wpApp[CWVersionType.vtAPP].ToString().Split('.');
            string appVersion = "";
            if (!(versionSplit.Length < 2))
            {
                appVersion = versionSplit[0] + "." + versionSplit[1];
            }
            WriteLog("WP object created and version is:"+appVersion);


            // GetAuthorizationCode returns a message string instead of null when a key or value is
            // missing. A missing ActiveCode therefore becomes part of the next registry paths, and
            // those lookups then return not-found text too.
            string sMaxCode = GetAuthorizationCode(@"SOFTWARE\CaseWare\Working Papers\"+appVersion+@"\CWLS", "ActiveCode");
            WriteLog("This is the active code:" + sMaxCode);
            string localAuthCode = GetAuthorizationCode(@"SOFTWARE\CaseWare\Working Papers\" + appVersion + @"\CWLS\REGISTRATIONS\" + sMaxCode, "AUTHCODE");
            WriteLog("This is the local auth code:" + (string.IsNullOrEmpty(localAuthCode) ? "" : "****"));
            string currentLockCode = GetAuthorizationCode(@"SOFTWARE\CaseWare\Working Papers\" + appVersion + @"\CWLS\REGISTRATIONS\" + sMaxCode, "LOCKCODE");
            WriteLog("This is the lock code:" + currentLockCode);
            string _tempLockCode = "";
            string cwLicenceKey = "";
            string expiryCode = GetAuthorizationCode(@"SOFTWARE\CaseWare\Working Papers\" + appVersion + @"\CWLS\REGISTRATIONS\" + sMaxCode, "EXPIRYDATE");
            WriteLog("This is the expiry code:" + expiryCode);
            //20260107
            string expiryCodeformated = GetDayMonthYear(expiryCode);
            // This is never null, because GetAuthorizationCode returns text on every path, so
            // upper-casing cannot throw. A missing registration leaves the upper-cased not-found
            // message as the code.
            AuthCode = localAuthCode.ToUpperInvariant();
            // The key text equals the auth code, so the cache can only be read back while the
            // registry reports the same code.
            EncryptionKey = AuthCode.ToUpperInvariant();


            if (bDebugFolderExists)
            {
                // Only whether a code exists is logged, masked, never its text.
                WriteLog($"Authorisation Code: {(string.IsNullOrEmpty(EncryptionKey) ? "" : "****")}");
            }


            string apiResponse2 = "";
            string apiResponse3 = "";

            bool isTL = IsTemplateLicensingEnabled();

            // If template licensing is switched on in the current user's registry, the API calls
            // go to the test server; otherwise they use the production URL, which the environment
            // can override.
            ApiBaseUrl = isTL ? "https://api.test.licensing.example"
                              : ProdApiUrl;

            if (bDebugFolderExists)
            {
                WriteLog($"API URL used: {ApiBaseUrl}");
            }


            // DATAFOROFFLINE: the caller passes licence JSON it already holds. It is encrypted and
            // written as the main cache, which also restarts the 5-day grace window.
            if (methodToRun == "DATAFOROFFLINE")
            {
                WriteLog("Save the data for offline check");
                WriteLog(cvResponseData);
                SaveLicense(cvResponseData);
                WriteLog("Done saving the data");
            }else if(methodToRun == "OFFLINEVALIDATION")
            {
                WriteLog("Performing the offline check");
                // OFFLINEVALIDATION runs only the cached-file logic, with no network probes. The
                // returned text is already JSON, so serializing it again prints it as a quoted,
                // escaped JSON string.
                string finalSuperiorValue = PerformOfflineCheck(LicenseFilePath);
                WriteLog("Done with the off line check");
                
                Console.WriteLine(JsonConvert.SerializeObject(finalSuperiorValue));


            }else if(methodToRun == "MYLICENCES" || methodToRun == "MYLICENSES")
            {
                WriteLog("Performing what am I licenced for check");
                // MYLICENCES accepts either spelling and prints the server's raw lock-code
                // response, again wrapped as a JSON string literal; nothing is cached.
                apiResponse3 = await GetCWWPApiResponse(currentLockCode);
                WriteLog("Done what am I licenced for check");
                Console.WriteLine(JsonConvert.SerializeObject(apiResponse3));
            }
            else
            {
                WriteLog("Attempting to create the active client object");
                string sPath2File;
                // With any argument present, cwFilePath is non-null (possibly empty), so the
                // active client is only used when the program runs with no arguments.
                if (cwFilePath != null) {
                    WriteLog("We did not need to create the active objective");
                    sPath2File = cwFilePath;
                    WriteLog("Active client path:" +sPath2File);
                }else
                {
                    // ActiveClient needs a client open in the host; its FileName becomes the path
                    // used for the metadata reads later.
                    CWClient wpClient = wpApp.ActiveClient;
                    WriteLog("Active client object was being created");
                    sPath2File = wpClient.FileName;
                    WriteLog("Active client path:" + sPath2File);
                }


                WriteLog("Checking if there is internet connection");
                //isITSupport is internet connection and license server status is running
                bool isITSupport = true;

                //TL blocks ping
                bool isOnline = IsOnline();
                // The six probes run one after another, most with a 3-second timeout, so a fully
                // offline machine waits through all of them before the offline branch starts.
                WriteLog("Checking if there is internet connection method 1" + isOnline);
                bool isOnline2 = IsOnline2();
                WriteLog("Checking if there is internet connection method 2" + isOnline2);
                // Probes 3 and 5 fetch the web host's home page, and probes 4 and 6 hit the
                // production status endpoint, even when ApiBaseUrl points at the test server.
                bool isOnline3 = IsOnlineViaHttp("https://" + WebHost);
                WriteLog("Checking if there is internet connection method 3" + isOnline3);
                bool isOnline4 = IsOnlineViaHttp(ProdApiUrl + "/api/status");
                WriteLog("Checking if there is internet connection method 4" + isOnline4);
                bool isOnline5 = IsOnlineViaHttp2("https://" + WebHost);
                WriteLog("Checking if there is internet connection method 5" + isOnline5);
                bool isOnline6 = IsOnlineViaHttp2(ProdApiUrl + "/api/status");
                WriteLog("Checking if there is internet connection method 6" + isOnline6);

                // Any one successful probe counts as online; isITSupport is cleared only when all
                // six fail.
                if (!(isOnline || isOnline2 || isOnline3 || isOnline4 || isOnline5 || isOnline6))
                {
                    isITSupport = false;
                    WriteLog("All methods of determining online returned" + isITSupport);
                }

                if (bDebugFolderExists)
                {
                    WriteLog("Is online: " + isITSupport.ToString());
                }

                string apiResponse1 = null;
                bool isLicenceServerRunning = false;

                //if the the API responds then kick
                if (isITSupport)
                {


                    if (bDebugFolderExists)
                    {
                        WriteLog("Is online check: " + isITSupport.ToString());
                    }

                    // The auto-allocation endpoint doubles as a health check: its body is
                    // inspected here and fetched again below for the allocation decision.
                    apiResponse1 = await GetAutoAllocateApiResponse(currentLockCode, AuthCode);
                    string message = null;
                    try
                    {
                        // A non-JSON or null body throws and is swallowed, leaving message null;
                        // message is only ever logged.
                        var jsonResponse = JObject.Parse(apiResponse1);
                        message = jsonResponse["message"]?.ToString();
                    }
                    catch (Exception)
                    {
                        // Not a JSON object, handled by the response check below
                    }
                    // The server counts as running for any non-blank body that is not a 502
                    // gateway page and does not start with an HTML tag. A JSON error body still
                    // passes, so later parsing depends on the bodies being JSON objects.
                    if (!string.IsNullOrWhiteSpace(apiResponse1) &&
                        !apiResponse1.Contains("502 Bad Gateway") &&
                        !apiResponse1.TrimStart().StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                    {
                        isLicenceServerRunning = true;

                        if (bDebugFolderExists)
                        {
                            WriteLog("Determine if license server is running: " + message);
                        }

                    }
                    else
                    {
                        if (bDebugFolderExists)
                        {
                            WriteLog("Check for 502 Bad Gateway or empty/HTML response");
                        }
                    }
                }


                // Result map that is printed as JSON. Apart from USENEWLICENCING, a key appears
                // only with the value 'NOTFOUND', so a product or entity missing from the map was
                // found allocated.
                Dictionary<string, string> productExistence = new Dictionary<string, string>();

                // This starts true, but TryGetUseNewLicencing always assigns its out value, so on
                // the online and cached paths it ends up false unless the matching licence says
                // otherwise. Only the expired-placeholder branch forces it true.
                bool isTLFlagered = true;

                //if the the API flagged  responds then kick
                if (isITSupport && isLicenceServerRunning )
                {
                    WriteLog("Running API call 1. Check if user is autoallocated");
                    string rawApiResponse = await GetAutoAllocateApiResponse(currentLockCode, AuthCode);
                    string apiResponseAuto = rawApiResponse;
                    // True only when the first data entry carries a lockingCode, meaning the
                    // server already holds an auto-allocation record for this lock code.
                    bool IsAutoAllocated = IsLockCodeExists(apiResponseAuto);
                    WriteLog("Running API call 2. Get response via lockCode");
                    apiResponse2 = await GetCWWPApiResponse(currentLockCode);
                    WriteLog("Running API call 2. Get response via authCode");
                    apiResponse3 = await GetCWWPApiAuthResponse(AuthCode);
                    WriteLog("Determine if any licenses are available for auto assign");
                    // apiResponse2 supplies this lock code's licences, and apiResponse3 supplies
                    // allocations across every lock code under the auth code. The result lists
                    // this machine's unallocated licences whose tags still have seats below their
                    // quantity.
                    var unassignedLics = GetUnassignedLicences(apiResponse2, apiResponse3, currentLockCode, AuthCode);


                    // This block is skipped whenever the server already reports an auto-allocation
                    // entry for this lock code, and also when no candidate licence is free.
                    if (!(IsAutoAllocated))
                    {
                        WriteLog("User has not being auto allocated in the past");
                        if (unassignedLics.Count > 0)
                        {
                            WriteLog("Auto allocating to licenses available");

                            // Posts each candidate in order and stops at the first failed status.
                            // Earlier posts are not undone, and a transport exception here is not
                            // caught, so it ends the run.
                            bool success = await UpsertAllocatedUserLicencesAsync(unassignedLics, AuthCode);
                            if (success)
                            {
                                WriteLog("Auto allocating ran sucessfully");
                                // The auto-allocation record is written only after every licence
                                // post succeeded. The lock-code data is then fetched again, so the
                                // cache and the checks below see the new allocations.
                                IsAutoAllocated = await UpsertAutoAllocatedUserLicencesAsync(currentLockCode, AuthCode);
                                apiResponse2 = await GetCWWPApiResponse(currentLockCode);

                            }




                        }
                    }

                    // Caching happens on every online run, which refreshes the file's write time
                    // and so resets the offline grace period. The main file's existence also makes
                    // later offline runs skip the placeholder branches.
                    SaveLicense(apiResponse2);
                    WriteLog("You are Online ");
                    //If we use license server data then apply logic
                    TryGetUseNewLicencing(apiResponse2, out isTLFlagered, AuthCode, bDebugFolderExists);
                    // The usage post always goes to the production API; licDaysLeft and
                    // cwLicenceKey carry the empty strings declared near the top of Main.
                    string adoptUsageurl = ProdApiUrl + "/api/lockCodes";
                    var cwClientData = new
                    {
                        authCode = AuthCode,
                        lockCode = currentLockCode,
                        licDaysLeft = _tempLockCode,
                        cwLicenceKey = cwLicenceKey,
                        expiryDate = expiryCodeformated
                    };
                    // Send blocks until the post completes and swallows any failure, so an
                    // unreachable usage endpoint never stops the check.
                    Send(adoptUsageurl, cwClientData);
                }
                else
                {
                    // The offline branches are chosen by which files exist, and the three cases
                    // cover every combination. Each path either returns early with USENEWLICENCING
                    // FALSE or falls through with apiResponse2 set to JSON.
                    WriteLog("Off line process start");
                    //There is no internet connection otherwise open the valid licence file or load deafult in license response
                    CWUtilities cwUtil = new CWUtilities();
                    // Whole days since the main cache was written, rounded down (2.7 days gives
                    // '2'), or the literal 'File does not exist' when there is no cache.
                    String daysOffline = CheckLicenseFileAgeValue(LicenseFilePath, roundUp: false);

                    // First offline run with no cache at all: the user is told they have 5 days,
                    // an empty encrypted placeholder is written to start that window, and the run
                    // ends with new licensing switched off.
                    if (daysOffline == "File does not exist" && !File.Exists(LicenseFilePathTemp))
                    {
                        String HTMLFIle = "<strong>We couldn’t connect to the licensing server when opening this document. You have full access for the next 5 days.</strong><br>" +
                       " To keep full access, please connect to the internet before the grace period ends. If you don’t, the document will switch to <strong>read-only mode</strong>." +
                       " <br><strong>Tip:</strong> Make sure you’re online and restart the application to refresh the license.";

                        cwUtil.RunHTMLDialog(
                     @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                     $"<strong>Licensing Server Connection Issue</strong>|{HTMLFIle}"
                 );

                        // The placeholder's content is never read; only its existence and write
                        // time matter to later runs.
                        SaveLicenseTemp("");
                        productExistence["USENEWLICENCING"] = "FALSE";
                        string jsonExistence = JsonConvert.SerializeObject(productExistence);

                        Console.WriteLine(jsonExistence);
                        return;


                    }
                    else if (File.Exists(LicenseFilePathTemp) && !File.Exists(LicenseFilePath))
                    {
                        // Grace check on the placeholder. It fails once the file is more than 5
                        // days old or when the stored timestamp is later than the clock; on
                        // success it moves the shared timestamp forward to now.
                        bool isStillValid = CheckLicenseFileAgeTemp(LicenseFilePathTemp, LicenseFilePathTempTime);
                        if (isStillValid)
                        {
                            String daysOfflineTwo = CheckLicenseFileAgeValue(LicenseFilePathTemp, roundUp: false);

                            cwUtil.RunHTMLDialog(
                 @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                 "Days offline: " + daysOfflineTwo
             );

                            // Within grace, the output carries only USENEWLICENCING FALSE, with no
                            // NOTFOUND keys.
                            productExistence["USENEWLICENCING"] = "FALSE";
                            string jsonExistence = JsonConvert.SerializeObject(productExistence);
                            Console.WriteLine(jsonExistence);
                            return;
                        }
                        else
                        {
                            // Grace is over: the flag is forced on and the data replaced with an
                            // empty list. Every TryGetIsAllocated below then finds nothing, so
                            // each key checked for this product is marked NOTFOUND.
                            isTLFlagered = true;

                            apiResponse2 = "{\"data\":[]}";

                            cwUtil.RunHTMLDialog(
@"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
"Offline limit has being reached"
);
                        }

                    }
                    else if (File.Exists(LicenseFilePath))
                    {
                        // Applies the same 5-day and clock checks, measured from the main cache's
                        // write time, which the last online run or DATAFOROFFLINE set.
                        bool isStillValid = CheckLicenseFileAge(LicenseFilePath, LicenseFilePathTempTime);

                        if (isStillValid)
                        {
                            // Within grace, the cached server response is used as if it had just
                            // been fetched, including its useNewLicencing value.
                            apiResponse1 = LoadLicense();
                            apiResponse2 = apiResponse1;
                            //If we use license server data then apply logic
                            TryGetUseNewLicencing(apiResponse2, out isTLFlagered, AuthCode, bDebugFolderExists);

                            cwUtil.RunHTMLDialog(
                 @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                 "Days offline: " + daysOffline
             );
                        }
                        else
                        {
                            // Past grace, the cache is still decrypted to read the useNewLicencing
                            // flag, and then the data is swapped for an empty list so every lookup
                            // fails. When the flag is false, no NOTFOUND keys are added.
                            string defaultJson = LoadLicense();
                            apiResponse2 = defaultJson;
                            //If we use license server data then apply logic
                            TryGetUseNewLicencing(apiResponse2, out isTLFlagered, AuthCode, bDebugFolderExists);

                            apiResponse2 = "{\"data\":[]}";

                            cwUtil.RunHTMLDialog(
                            @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                            "Offline limit has being reached"
                            );

                        }

                    }
                }



                if (bDebugFolderExists)
                {
                    WriteLog("API Response" + apiResponse2);
                    WriteLog("Use new licence Method2: " + isTLFlagered.ToString());
                }

                // apiResponse2 must be JSON object text by now; a null or non-JSON value makes
                // this parse throw and ends the run before anything is printed.
                var licenses = JsonConvert.DeserializeObject<Dictionary<string, object>>(apiResponse2);
                // Product and language come from the client file's custom metadata. GetMetaData
                // returns an empty string when either is missing, so no product block matches and
                // only the five general checks run.
                string productValue = GetMetaData("CWCustomProperty.Product", sPath2File);
                string productLanguageValue = GetMetaData("CWCustomProperty.ProductLanguage", sPath2File);

                //Default key value pair
                productExistence["USENEWLICENCING"] = isTLFlagered.ToString().ToUpperInvariant();

                //Logic using key value pair
                if (isTLFlagered)
                {

                    // Every lookup below follows one pattern: TryGetIsAllocated returns false when
                    // no entry for AuthCode has that licence key, and otherwise reports the
                    // entry's isAllocated. Either a missing key or an unallocated entry leaves the
                    // local flag false and adds a NOTFOUND key.
                    WriteLog("TL logic");

                    string isActiveValue = "";

                    bool isAllocated = false;
                    string tagName;
                    bool returnIsAllocated;

                    string isActiveValue2 = "";

                    // SME files in any language other than '4'. The next block handles '4', so at
                    // most one of the two runs, and product names are matched exactly and
                    // case-sensitively.
                    if (productValue == "SME" && productLanguageValue != "4")
                    {
                        isActiveValue2 = "455785";

                        bool isCompanyAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCompanyAllocated = true;
                            }
                            else
                            {
                                isCompanyAllocated = false;
                            }
                        }

                        isActiveValue2 = "443251";

                        bool isSoleAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isSoleAllocated = true;
                            }
                            else
                            {
                                isSoleAllocated = false;
                            }
                        }


                        isActiveValue2 = "443251";

                        bool isPartAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isPartAllocated = true;
                            }
                            else
                            {
                                isPartAllocated = false;
                            }
                        }

                        isActiveValue2 = "451364";

                        bool isCcAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCcAllocated = true;
                            }
                            else
                            {
                                isCcAllocated = false;
                            }
                        }


                        isActiveValue2 = "454335";

                        bool isBcAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isBcAllocated = true;
                            }
                            else
                            {
                                isBcAllocated = false;
                            }
                        }

                        isActiveValue2 = "477583";

                        bool isTrustAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isTrustAllocated = true;
                            }
                            else
                            {
                                isTrustAllocated = false;
                            }
                        }


                        isActiveValue2 = "477583";

                        bool isCoopAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCoopAllocated = true;
                            }
                            else
                            {
                                isCoopAllocated = false;
                            }
                        }



                        // The ENTITYALLOCATED_ key names are shared with the language '4' block,
                        // so the output has the same shape whichever SME variant ran.
                        if (!isCompanyAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_COMPANY"] = "NOTFOUND";
                        }

                        if (!isSoleAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_SOLE"] = "NOTFOUND";
                        }

                        if (!isPartAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_PART"] = "NOTFOUND";
                        }

                        if (!isCcAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_CC"] = "NOTFOUND";
                        }

                        if (!isBcAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_BC"] = "NOTFOUND";
                        }

                        if (!isTrustAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_TRUST"] = "NOTFOUND";
                        }

                        if (!isCoopAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_COOP"] = "NOTFOUND";
                        }


                    }



                    //Specific flow for SME 4
                    if (productValue == "SME" && productLanguageValue == "4")
                    {
                        // Language '4' SME uses its own licence keys but writes the same seven
                        // ENTITYALLOCATED_ keys as the block above.
                        isActiveValue2 = "452278";

                        bool isCompanyAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCompanyAllocated = true;
                            }
                            else
                            {
                                isCompanyAllocated = false;
                            }
                        }

                        isActiveValue2 = "441936";

                        bool isSoleAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isSoleAllocated = true;
                            }
                            else
                            {
                                isSoleAllocated = false;
                            }
                        }

                        isActiveValue2 = "441936";

                        bool isPartAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isPartAllocated = true;
                            }
                            else
                            {
                                isPartAllocated = false;
                            }
                        }


                        isActiveValue2 = "453110";

                        bool isCcAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCcAllocated = true;
                            }
                            else
                            {
                                isCcAllocated = false;
                            }
                        }


                        isActiveValue2 = "459268";

                        bool isBcAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isBcAllocated = true;
                            }
                            else
                            {
                                isBcAllocated = false;
                            }
                        }

                        isActiveValue2 = "447059";

                        bool isTrustAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isTrustAllocated = true;
                            }
                            else
                            {
                                isTrustAllocated = false;
                            }
                        }


                        isActiveValue2 = "477583";

                        bool isCoopAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCoopAllocated = true;
                            }
                            else
                            {
                                isCoopAllocated = false;
                            }
                        }

                        if (!isCompanyAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_COMPANY"] = "NOTFOUND";
                        }

                        if (!isSoleAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_SOLE"] = "NOTFOUND";
                        }

                        if (!isPartAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_PART"] = "NOTFOUND";
                        }

                        if (!isCcAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_CC"] = "NOTFOUND";
                        }

                        if (!isBcAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_BC"] = "NOTFOUND";
                        }

                        if (!isTrustAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_TRUST"] = "NOTFOUND";
                        }

                        if (!isCoopAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_COOP"] = "NOTFOUND";
                        }


                    }

                    //Specific flow for IFRS
                    if (productValue == "FULL_IFRS")
                    {
                        // FULL_IFRS checks only two keys, so its output can contain at most the
                        // COMPANY and TRUST entity entries.
                        isActiveValue2 = "94RLWZ";

                        bool isCompanyAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isCompanyAllocated = true;
                            }
                            else
                            {
                                isCompanyAllocated = false;
                            }
                        }

                        isActiveValue2 = "TRBVZX";

                        bool isTrustAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isTrustAllocated = true;
                            }
                            else
                            {
                                isTrustAllocated = false;
                            }
                        }


                        if (!isCompanyAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_COMPANY"] = "NOTFOUND";
                        }

                        if (!isTrustAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_TRUST"] = "NOTFOUND";
                        }
                    }


                    //Specific flow for GRAP
                    if (productValue == "GRAP")
                    {
                        // GRAP checks four keys and writes its own PUBENT, CONIN, MUNENT and MUNI
                        // entries.
                        isActiveValue2 = "8HBRET";

                        bool isPubEntAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isPubEntAllocated = true;
                            }
                            else
                            {
                                isPubEntAllocated = false;
                            }
                        }

                        isActiveValue2 = "8WQ32K";

                        bool isConInAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isConInAllocated = true;
                            }
                            else
                            {
                                isConInAllocated = false;
                            }
                        }

                        isActiveValue2 = "8G7LVC";

                        bool isMunEntAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMunEntAllocated = true;
                            }
                            else
                            {
                                isMunEntAllocated = false;
                            }
                        }

                        isActiveValue2 = "81DZX5";

                        bool isMuniAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMuniAllocated = true;
                            }
                            else
                            {
                                isMuniAllocated = false;
                            }
                        }



                        if (!isPubEntAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_PUBENT"] = "NOTFOUND";
                        }

                        if (!isConInAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_CONIN"] = "NOTFOUND";
                        }

                        if (!isMunEntAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MUNENT"] = "NOTFOUND";
                        }

                        if (!isMuniAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        }
                    }


                    //Specific flow for IPSAS
                    if (productValue == "IPSAS")
                    {
                        // IPSAS checks a single key and reuses the ENTITYALLOCATED_MUNI name that
                        // GRAP and MSCOA also write.
                        isActiveValue2 = "9H8MWD";

                        bool isMuniAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMuniAllocated = true;
                            }
                            else
                            {
                                isMuniAllocated = false;
                            }
                        }

                        if (!isMuniAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        }

                    }

                    //Specific flow for MCS
                    if (productValue == "MCS")
                    {
                        // MCS checks a single key and is the only block that writes
                        // ENTITYALLOCATED_MCS.
                        isActiveValue2 = "5SPMKS";

                        bool isMcsAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMcsAllocated = true;
                            }
                            else
                            {
                                isMcsAllocated = false;
                            }
                        }

                        if (!isMcsAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MCS"] = "NOTFOUND";
                        }

                    }


                    //Specific flow for MSCOA
                    if (productValue == "MSCOA")
                    {
                        // MSCOA checks two keys, writing MUNI and MUEN entries.
                        isActiveValue2 = "SMMZT2";

                        bool isMuniAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMuniAllocated = true;
                            }
                            else
                            {
                                isMuniAllocated = false;
                            }
                        }

                        isActiveValue2 = "TDWTKD";

                        bool isMuEnAllocated = false;
                        if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                        {
                            if (returnIsAllocated)
                            {
                                isMuEnAllocated = true;
                            }
                            else
                            {
                                isMuEnAllocated = false;
                            }
                        }


                        if (!isMuniAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        }

                        if (!isMuEnAllocated && isTLFlagered)
                        {
                            productExistence["ENTITYALLOCATED_MUEN"] = "NOTFOUND";
                        }

                    }

                    // The five checks from here on run for every product, including files with no
                    // product metadata, and produce the PROBE... keys.
                    isActiveValue2 = null;

                    isAllocated = false;
                    isActiveValue2 = "TR34CP";
                    if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                    {
                        if (returnIsAllocated)
                        {
                            isAllocated = true;
                        }
                        else
                        {
                            isAllocated = false;
                        }
                    }


                    bool isAllocated2 = false;
                    isActiveValue2 = "79Z465";
                    if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                    {
                        if (returnIsAllocated)
                        {
                            isAllocated2 = true;
                        }
                        else
                        {
                            isAllocated2 = false;
                        }
                    }


                    bool isAllocated3 = false;
                    isActiveValue2 = "422DDW";

                    if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                    {
                        if (returnIsAllocated)
                        {
                            isAllocated3 = true;
                        }
                        else
                        {
                            isAllocated3 = false;
                        }
                    }

                    bool isAllocated4 = false;
                    isActiveValue2 = "DL1I7E";

                    if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                    {
                        if (returnIsAllocated)
                        {
                            isAllocated4 = true;
                        }
                        else
                        {
                            isAllocated4 = false;
                        }
                    }

                    bool isAllocated5 = false;
                    isActiveValue2 = "KN9N1Y";

                    if (TryGetIsAllocated(apiResponse2, isActiveValue2, AuthCode, out tagName, out returnIsAllocated))
                    {
                        if (returnIsAllocated)
                        {
                            isAllocated5 = true;
                        }
                        else
                        {
                            isAllocated5 = false;
                        }
                    }

                    // Each PROBE key is added only when its lookup failed; isTLFlagered is true
                    // throughout this block.
                    if (!isAllocated && isTLFlagered)
                    {
                        productExistence["PROBEMMXALLOCATED"] = "NOTFOUND";
                    }

                    if (!isAllocated3 && isTLFlagered)
                    {
                        productExistence["PROBEREVIEWALLOCATED"] = "NOTFOUND";
                    }

                    if (!isAllocated2 && isTLFlagered)
                    {
                        productExistence["PROBECOMPALLOCATED"] = "NOTFOUND";
                    }

                    if (!isAllocated5 && isTLFlagered)
                    {
                        productExistence["PROBESMEALLOCATED"] = "NOTFOUND";
                    }

                    if (!isAllocated4 && isTLFlagered)
                    {
                        productExistence["PROBEIFRSALLOCATED"] = "NOTFOUND";
                    }





                }

                // The final output is one JSON line on standard output, e.g.
                // {"USENEWLICENCING":"TRUE","PROBEMMXALLOCATED":"NOTFOUND"}; when the flag is
                // false it holds only that key.
                string json = JsonConvert.SerializeObject(productExistence);
                WriteLog("Licence check performed returning data to CaseWare"+ json);
                Console.WriteLine(json);

                // Asks the host to refresh its UI after the result has been printed.
                wpApp.UpdateUI();
            }


        }



        //Helper classes

        /// <summary>
        /// Reads a value from the local machine registry
        /// </summary>
        public static string GetAuthorizationCode(string RegPath, string keyNamePassed)
        {
            // Reads from HKEY_LOCAL_MACHINE. Every failure becomes a message string rather than
            // null or an exception, so callers see error text in the same place a value would be.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(keyNamePassed);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                        // The same 'AuthorizationCode key not found.' text is returned whatever
                        // value name was asked for, such as LOCKCODE or EXPIRYDATE.
                        return "AuthorizationCode key not found.";
                    }
                    return "Registry path not found.";
                }
            }
            catch (Exception ex)
            {
                return "Error reading registry: " + ex.Message;
            }
        }

        /// <summary>
        /// Gets unassigned licences on first apiReturn with guards.
        /// First response lack field indexing vs apiReturn2
        /// LockCode ofr apiReturn2
        /// </summary>
        /// <param name="apiReturn"></param>
        /// <param name="apiReturn2"></param>
        /// <param name="currentLockCode"></param>
        /// <returns></returns> 
        public static List<LicenceAssignmentRequest> GetUnassignedLicences(string apiReturn,string apiReturn2,string currentLockCode, string AuthCode)
        {
            // Both inputs must be JSON objects with a data array; a missing data key throws
            // KeyNotFoundException, which Main does not catch.
            var unassignedLicences = new List<LicenceAssignmentRequest>();

            // Deserialize the API response
            var apiResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(apiReturn);
            // Entries whose authorisationCode is a JSON string are compared exactly with AuthCode;
            // a non-string value there would fail the string cast in the filter.
            var licences = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(apiResponse["data"].ToString());

            // Filter licences based on authorisationCode == AuthCode
            licences = licences.Where(x =>
                x.ContainsKey("authorisationCode") &&
                (string)x["authorisationCode"] == AuthCode
            ).ToList();



            // The auth-code response covers every lock code under this authorisation, so it is the
            // one used to count seats already taken.
            var apiResponse2 = JsonConvert.DeserializeObject<Dictionary<string, object>>(apiReturn2);
            // Only allocated entries are counted, grouped by tagName into the distinct lock codes
            // holding each tag; e.g. allocated rows (A,L1), (A,L1), (A,L2) give A -> [L1, L2], a
            // count of 2.
            var licences2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(apiResponse2["data"].ToString());

            // Filter licences based on authorisationCode == AuthCode
            licences2 = licences2.Where(x =>
                x.ContainsKey("authorisationCode") &&
                (string)x["authorisationCode"] == AuthCode
            ).ToList();

            // Convert licences list into a dictionary for faster lookups
            var licenceDictionary = licences2
                .Where(x => x.ContainsKey("isAllocated") &&
                            x["isAllocated"] != null &&
                            Convert.ToBoolean(x["isAllocated"]))
                .GroupBy(x => x["tagName"].ToString())
                .ToDictionary(g => g.Key, g => g.Select(x => x["lockingCode"].ToString()).Distinct().ToList());


            // Process the JSON list and filter out unassigned licences
            foreach (var licence in licences)
            {
                // Every lock-code entry must have tagName, quantity, sfLicenceId and lockingCode,
                // or the indexer throws and the exception reaches Main.
                string tagName = licence["tagName"].ToString();
                int maxUsers = Convert.ToInt32(licence["quantity"]);
                string sfLicenceId = licence["sfLicenceId"].ToString();
                // A missing or null isAllocated counts as not allocated.
                bool isAllocated = licence.ContainsKey("isAllocated") && Convert.ToBoolean(licence["isAllocated"]);
                string lockCode = licence["lockingCode"].ToString();

                // Count how many users are actively assigned to this license
                int assignedCount = licenceDictionary.ContainsKey(tagName) ? licenceDictionary[tagName].Count : 0;

                // Check if the license is unassigned and auto-assignment applies
                if (assignedCount < maxUsers && !isAllocated && lockCode == currentLockCode)
                {
                    // A candidate needs a free seat, no allocation of its own and this machine's
                    // lock code; e.g. quantity 3 with 2 lock codes holding the tag leaves one
                    // seat, so an unallocated row for this lock code is added.
                    unassignedLicences.Add(new LicenceAssignmentRequest
                    {
                        lockCode = lockCode,
                        sfLicenceId = sfLicenceId
                    });
                }

            }

            return unassignedLicences;
        }


        /// <summary>
        /// gets Cloud Works with Pro user licences by lockCode
        /// </summary>
        public static async Task<string> GetCWWPApiResponse(string lockingCode)
        {
            // The lock code goes into the URL path as given, without escaping. The body is
            // returned whatever the status code, so callers may get an error body or no content
            // instead of licence JSON.
            var options = new RestClientOptions(ApiBaseUrl)
            {
                MaxTimeout = -1,
            };
            var client = new RestClient(options);
            var request = new RestRequest($"/api/cwi/merged-licencesinfo/lock/{lockingCode}", Method.Get);
            // The same x-api-key header accompanies every licence endpoint call in this class.
            request.AddHeader("x-api-key", "YOUR_API_KEY");
            RestResponse response = await client.ExecuteAsync(request);

            return response.Content;
        }


        /// <summary>
        /// gets Cloud Works with Pro user auto allocation by lockCode
        /// </summary>
        public static async Task<string> GetAutoAllocateApiResponse(string lockingCode, string authCode)
        {
            // Main calls this twice per online run: once to decide whether the server is up and
            // once for IsLockCodeExists.
            var options = new RestClientOptions(ApiBaseUrl)
            {
                MaxTimeout = -1,
            };
            var client = new RestClient(options);
            var request = new RestRequest($"/api/cwi/cwa-autoallocation/lock/{lockingCode}/auth/{authCode}", Method.Get);
            request.AddHeader("x-api-key", "YOUR_API_KEY");
            RestResponse response = await client.ExecuteAsync(request);
            return response.Content;
        }



        /// <summary>
        /// Checks if the lockcode is found on response
        /// </summary>
        public static bool IsLockCodeExists(string autoAllocatedResponse)
        {
            // Example: {"data":[{"lockingCode":"X"}]} gives true, while {"data":[]} or a missing
            // data key gives false; only the first entry is inspected.
            if (string.IsNullOrWhiteSpace(autoAllocatedResponse))
                return false;

            try
            {
                // Malformed JSON, or a data value that is not an array, throws and falls to the
                // catch, which returns false.
                var jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(autoAllocatedResponse);
                if (jsonObj.TryGetValue("data", out var dataObj) && dataObj != null)
                {
                    var dataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataObj.ToString());
                    if (dataList != null && dataList.Count > 0)
                    {
                        return dataList[0].ContainsKey("lockingCode");
                    }
                }
            }
            catch
            {
                // Invalid JSON or structure, fallback to false
            }

            return false;
        }

        /// <summary>
        /// Upserts allocated user licences based on the JSON payload
        /// Passes through the key value pairs
        /// </summary>
        public async static Task<bool> UpsertAllocatedUserLicencesAsync(List<LicenceAssignmentRequest> assignments, string AuthCode)
        {
            // One HttpClient is reused for all posts in the loop and disposed on return; an empty
            // list posts nothing and returns true.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");


            foreach (var assignment in assignments)
            {
                string url = $"{ApiBaseUrl}/api/cwi/upsertCwaAllocatedUserlicences/{assignment.lockCode}/{assignment.sfLicenceId}/{AuthCode}";
                // The post has no body: the lock code, licence id and auth code all travel in the
                // path.
                var response = await client.PostAsync(url, null);

                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///  Upserts automatic allocations.
        /// If the user is afforded a licenses and they have not being allocated
        /// This funciton gives them an allocation
        /// </summary>
        public async static Task<bool> UpsertAutoAllocatedUserLicencesAsync(string lockingCode, string authCode)
        {
            // Only the status outcome is returned and the response body is ignored; a transport
            // failure throws to the caller.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

            string url = $"{ApiBaseUrl}/api/cwi/upsertcwaAutoAllocation/lock/{lockingCode}/auth/{authCode}";
            var response = await client.PostAsync(url, null);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Gets a return from the license server if a user has a license.
        /// </summary>
        public static async Task<string> GetCWWPApiAuthResponse(string authCode)
        {
            // Returns licences for the authorisation across all lock codes, which
            // GetUnassignedLicences uses to count taken seats.
            var options = new RestClientOptions(ApiBaseUrl)
            {
                MaxTimeout = -1,
            };
            var client = new RestClient(options);
            var request = new RestRequest($"/api/cwi/merged-licencesinfo/auth/{authCode}", Method.Get);
            request.AddHeader("x-api-key", "YOUR_API_KEY");
            RestResponse response = await client.ExecuteAsync(request);
            return response.Content;
        }

        /// <summary>
        /// Reengineers date out
        /// </summary>
        public static string GetDayMonthYear(string dateString)
        {

            // Parsing is exact and culture-invariant: a day of 7 and a month of 1 give '7-1-'
            // followed by the year, with no zero padding. Text such as the registry error messages
            // falls back to today.
            if (!DateTime.TryParseExact(dateString, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            {
                date = DateTime.Now;
            }


            int day = date.Day;
            int month = date.Month;
            int year = date.Year;


            return $"{day}-{month}-{year}";
        }



        /// <summary>
        /// Simple send to server
        /// </summary>
        public static void Send(string webAddress, object data)
        {
            try
            {
                // A fresh HttpClient is created per call and disposed when the method ends.
                using var client = new HttpClient();

                // Serialize your data object to JSON string
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Blocking on .Result waits for the post to finish. The result is not examined,
                // and any failure, wrapped by .Result, is swallowed by the empty catch.
                var result = client.PostAsync(webAddress, content).Result;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Gets local metadata information, primarily product being worked  on
        /// </summary>
        public static String GetMetaData(String metaDataName, String path)
        {
            // Each call creates its own host application object and reads the file's metadata
            // collection by path.
            try
            {
                String returnValue = "";

                var wpApp = new CWApplication();

                var oMeta = wpApp.Clients.GetMetaData(path);

                // A missing property yields an empty string, as does any exception, so callers
                // cannot tell the two apart.
                if (oMeta.Exists(metaDataName))
                {
                    CWMetaDataProperty oProperty = oMeta[metaDataName];
                    returnValue = oProperty.value.ToString();
                }

                return returnValue;
            }
            catch (Exception ee)
            {
                WriteLog("Failed to read metadata " + metaDataName + ": " + ee.Message);
                return "";
            }
        }

        private static ICWMetaData GetMetaDataInstance()
        {
            // Casts the application object itself to ICWMetaData; the cast throws
            // InvalidCastException if the object does not implement that interface.
            var wpApp = new CWApplication();
            return (ICWMetaData)wpApp;
        }
        public static void deleteMetaData(string sMetaDataName, string sPath)
        {
            // Tries the exact name first and only then the CWCustomProperty.-prefixed form,
            // removing at most one of them. Commit runs only after a removal, and every error is
            // swallowed.
            try
            {
                // Parameter initialization.
                // sMetaDataName - Name of the Meta Data
                // sPath - Path to the Working Paper file.

                // Obtain an instance of CWMetaData.
                var wpApp = new CWApplication();
                var oMeta = wpApp.Clients.GetMetaData(sPath);
                // Ensure valid output.



                if (oMeta != null)
                {
                    if (oMeta.Exists(sMetaDataName))
                    {

                        oMeta.Remove(sMetaDataName);

                        // Performing 'commit' operation.

                        oMeta.Commit();

                    }
                    else if (oMeta.Exists("CWCustomProperty." + sMetaDataName))
                    {

                        oMeta.Remove("CWCustomProperty." + sMetaDataName);

                        // Performing 'commit' operation.

                        oMeta.Commit();
                    }


                    oMeta = null;
                }
            }
            catch (Exception ex)
            {

            }
        }
        public static void AddMetaData(string sMetaDataName, string MetaValue, string sPath)
        {
            // Adds only when the name is absent, so an existing value is left unchanged; errors
            // are swallowed.
            try
            {

                // Obtain an instance of CWMetaData.
                var wpApp = new CWApplication();
                var oMeta = wpApp.Clients.GetMetaData(sPath);
                // Ensure valid output.



                if (oMeta != null)
                {
                    if (!oMeta.Exists(sMetaDataName))
                    {

                        oMeta.Add(sMetaDataName, MetaValue);

                        // Performing 'commit' operation.

                        oMeta.Commit();

                    }



                }

                oMeta = null;
            }
            catch (Exception ex)
            {

            }
        }

        

        /// <summary>
        /// Saves the encrypted license data for offline use
        /// </summary>
        public static void SaveLicense(string licenseData)
        {
            // Overwrites the whole file and so resets its write time; a null licenseData makes the
            // UTF-8 encoding inside Encrypt throw.
            var encryptedData = Encrypt(licenseData, EncryptionKey);
            File.WriteAllText(LicenseFilePath, encryptedData);
        }

        /// <summary>
        /// Saves the encrypted temporary license data when offline
        /// </summary>
        public static void SaveLicenseTemp(string licenseData)
        {
            // Same encryption and overwrite as SaveLicense, aimed at the placeholder path used by
            // the offline grace branches.
            var encryptedData = Encrypt(licenseData, EncryptionKey);
            File.WriteAllText(LicenseFilePathTemp, encryptedData);
        }
        

        /// <summary>
        /// Load file
        /// </summary>
        public static string LoadLicense()
        {
            // Returns null when the file is absent; otherwise decryption errors, such as a
            // different key or damaged Base64, propagate to the caller.
            if (!File.Exists(LicenseFilePath)) return null;

            var encryptedData = File.ReadAllText(LicenseFilePath);
            return Decrypt(encryptedData, EncryptionKey);
        }

        /// <summary>
        /// Encrypt offile file
        /// </summary>
        private static string Encrypt(string plainText, string key)
        {
            // AES with the library defaults (CBC mode, PKCS7 padding) and a fresh random IV on
            // each call, so the same text encrypts differently every time.
            using var aes = Aes.Create();
            // The key text is space-padded or cut to 32 characters; ASCII text gives 32 bytes, an
            // AES-256 key, so a 20-character code gains 12 spaces. Non-ASCII characters would give
            // more than 32 bytes, which the Key setter rejects.
            var keyBytes = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
            aes.Key = keyBytes;
            aes.GenerateIV();
            var iv = aes.IV;

            using var encryptor = aes.CreateEncryptor();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encrypted = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // The output is the 16-byte IV followed by the ciphertext, Base64-encoded: a 10-byte
            // text pads to one 16-byte block, giving 32 bytes in all and 44 Base64 characters. An
            // empty string still produces one padding block.
            var combined = new byte[iv.Length + encrypted.Length];
            Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
            Buffer.BlockCopy(encrypted, 0, combined, iv.Length, encrypted.Length);

            return Convert.ToBase64String(combined);
        }

        /// <summary>
        /// Decrypt offline file
        /// </summary>
        private static string Decrypt(string cipherText, string key)
        {
            using var aes = Aes.Create();
            // The key must be derived exactly as in Encrypt for the file to read back.
            var keyBytes = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
            aes.Key = keyBytes;

            var fullCipher = Convert.FromBase64String(cipherText);
            // The first 16 bytes are taken as the IV, matching Encrypt's layout; input shorter
            // than 16 bytes throws during the copy.
            var iv = new byte[16];
            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            aes.IV = iv;

            var cipher = new byte[fullCipher.Length - iv.Length];
            Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);

            using var decryptor = aes.CreateDecryptor();
            // A different key usually surfaces here as a padding CryptographicException rather
            // than as wrong text.
            var decrypted = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);

            return Encoding.UTF8.GetString(decrypted);
        }

        //Open File utilities + functions

        /// <summary>
        /// Is online determination
        /// </summary>
        public static bool IsOnline()
        {
            try
            {
                // Sends an ICMP echo to PingHost with a 3000 ms timeout; a failed send or any
                // non-Success status counts as offline.
                using var ping = new Ping();
                var reply = ping.Send(PingHost, 3000); // 3s timeout
                if (reply != null && reply.Status == IPStatus.Success)
                    return true;
            }
            catch
            {
                // ignore errors
            }

            return false;
        }

        /// <summary>
        /// Is online determination method 2
        /// </summary>
        public static bool IsOnline2()
        {
            try
            {
                // Runs the system ping through the command shell: one echo to the web host, with
                // the output captured and no window shown.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C ping " + WebHost + " -n 1",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = psi };
                process.Start();
                // All output is read before WaitForExit so the child cannot block on a full output
                // buffer; success is judged by the English 'Reply from' text in that output.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Look for a reply line
                return output.Contains("Reply from");
            }
            catch (Exception ex)
            {
                WriteLog("Ping through cmd failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If online determination method 3
        /// </summary>
        public static bool IsOnlineViaHttp(string url)
        {
            try
            {
                // Only a 2xx status counts as online; a timeout or connection error arrives from
                // .Result as an AggregateException and is logged and turned into false.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(3);
                var response = http.GetAsync(url).Result;
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                WriteLog("HTTP ping failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If online determination method 4
        /// </summary>
        private static bool IsOnlineViaHttp2(string url)
        {
            try
            {
                // Uses the older WebRequest route with its own 3000 ms timeout; redirects are
                // followed by default.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 3000;
                request.Method = "GET";

                // disable caching explicitly
                request.Headers.Add("Cache-Control", "no-cache");

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse throws for 4xx and 5xx statuses, so those end in the catch; this
                    // range test applies only to responses that do return.
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 400;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check file age
        /// </summary>
        public static bool CheckLicenseFileAge(string filePath, string filePathTime)
        {
            // A missing file fails the check outright and leaves the timestamp untouched.
            if (File.Exists(filePath))
            {
                DateTime lastWriteTime = File.GetLastWriteTime(filePath);
                // Age comes from the file's last write time: a file written 5.5 days ago gives
                // TotalDays 5.5, which is over 5 and fails, while exactly 5 days still passes.
                if ((DateTime.Now - lastWriteTime).TotalDays > 5)
                {
                    return false;
                }
             
                if (File.Exists(filePathTime))
                {
                    // The stored 'o' text parses back exactly; an unreadable stamp throws
                    // FormatException, which Main does not catch but PerformOfflineCheck does.
                    DateTime storedTime = DateTime.Parse(File.ReadAllText(filePathTime));
                    // A clock earlier than the last recorded check fails the grace check; e.g. a
                    // stamp of 12:00 today with the clock at 10:00 returns false.
                    if (DateTime.Now < storedTime)
                    {
                        WriteLog("System clock tampering detected.");
                        return false;
                    }
                }
                // The stamp moves only on success, so once a later time is recorded, a clock wound
                // back before it cannot pass.
                File.WriteAllText(filePathTime, DateTime.Now.ToString("o"));
                return true;


            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Check file age temp
        /// </summary>
        public static bool CheckLicenseFileAgeTemp(string filePath,string filePath2)
        {

            // Same logic as CheckLicenseFileAge, applied to the placeholder file. Both methods
            // write the same stamp file in this class, so a check on either file moves the shared
            // stamp forward.
            string LicenseFilePathTempTimeTemp = filePath2;


            if (File.Exists(filePath))
            {
                DateTime lastWriteTime = File.GetLastWriteTime(filePath);
                if ((DateTime.Now - lastWriteTime).TotalDays > 5)
                {
                    return false;
                }

                if (File.Exists(LicenseFilePathTempTimeTemp))
                {
                    DateTime storedTime = DateTime.Parse(File.ReadAllText(LicenseFilePathTempTimeTemp));
                    if (DateTime.Now < storedTime)
                    {
                        WriteLog("System clock tampering detected.");
                        return false;
                    }
                }
                File.WriteAllText(LicenseFilePathTempTimeTemp, DateTime.Now.ToString("o"));
                return true;


            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Check file age and returning the value
        /// </summary>
        public static string CheckLicenseFileAgeValue(string filePath, bool roundUp = false)
        {
            if (File.Exists(filePath))
            {
                DateTime lastWriteTime = File.GetLastWriteTime(filePath);
                // Uses local time at both ends: 2.7 days gives '2' rounded down or '3' rounded up,
                // and a write time in the future gives a negative count.
                double daysOfLicense = (DateTime.Now - lastWriteTime).TotalDays;

                double daysToReturn = roundUp ? Math.Ceiling(daysOfLicense) : Math.Floor(daysOfLicense);

                // double.ToString uses the current culture, but whole numbers contain no decimal
                // separator.
                return daysToReturn.ToString();
            }
            else
            {
                return "File does not exist";
            }
        }

        /// <summary>
        /// This function performs the offline logic.
        /// </summary>
        public static string PerformOfflineCheck(string LicenseFilePath)
        {
            // Follows the same branches as Main's offline path but returns the result as a string
            // instead of printing it, with no product checks; every exception becomes an empty
            // string.
            try
            {
                CWUtilities cwUtil = new CWUtilities();

                String daysOffline = CheckLicenseFileAgeValue(LicenseFilePath, roundUp: false);

                Dictionary<string, string> productExistence = new Dictionary<string, string>();



                // With no cache and no placeholder, the grace period starts exactly as it does in
                // Main.
                if (daysOffline == "File does not exist" && !File.Exists(LicenseFilePathTemp))
                {
                    String HTMLFIle = "<strong>We couldn’t connect to the licensing server when opening this document. You have full access for the next 5 days.</strong><br>" +
                   " To keep full access, please connect to the internet before the grace period ends. If you don’t, the document will switch to <strong>read-only mode</strong>." +
                   " <br><strong>Tip:</strong> Make sure you’re online and restart the application to refresh the license.";

                    cwUtil.RunHTMLDialog(
                 @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                 $"<strong>Licensing Server Connection Issue</strong>|{HTMLFIle}"
             );

                    SaveLicenseTemp("");
                    productExistence["USENEWLICENCING"] = "FALSE";
                    string jsonExistence = JsonConvert.SerializeObject(productExistence);

                    return jsonExistence;


                }
                else if (File.Exists(LicenseFilePathTemp) && !File.Exists(LicenseFilePath))
                {
                    bool isStillValid = CheckLicenseFileAgeTemp(LicenseFilePathTemp, LicenseFilePathTempTime);
                    if (isStillValid)
                    {
                        String daysOfflineTwo = CheckLicenseFileAgeValue(LicenseFilePathTemp, roundUp: false);

                        cwUtil.RunHTMLDialog(
             @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
             "Days offline: " + daysOfflineTwo
         );

                        productExistence["USENEWLICENCING"] = "FALSE";
                        string jsonExistence = JsonConvert.SerializeObject(productExistence);
                        // This branch also prints the JSON itself before returning it.
                        Console.WriteLine(jsonExistence);
                        return jsonExistence;
                    }
                    else
                    {
                        // An expired placeholder returns a fixed map with the flag on and every
                        // PROBE and ENTITYALLOCATED key set to NOTFOUND, whatever the client's
                        // product; repeated keys just reassign the same entry.
                        productExistence["USENEWLICENCING"] = "TRUE";
                        productExistence["PROBEIFRSALLOCATED"] = "NOTFOUND";
                        productExistence["PROBESMEALLOCATED"] = "NOTFOUND";
                        productExistence["PROBECOMPALLOCATED"] = "NOTFOUND";
                        productExistence["PROBEREVIEWALLOCATED"] = "NOTFOUND";
                        productExistence["PROBEMMXALLOCATED"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MUEN"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MCS"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MUNI"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_MUNENT"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_CONIN"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_PUBENT"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_TRUST"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_COMPANY"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_COOP"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_TRUST"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_BC"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_CC"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_PART"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_SOLE"] = "NOTFOUND";
                        productExistence["ENTITYALLOCATED_COMPANY"] = "NOTFOUND";

                        cwUtil.RunHTMLDialog(
                           @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                           "Offline limit has being reached"
                       );

                        string jsonExistence = JsonConvert.SerializeObject(productExistence);
                        return jsonExistence;
                    }

                }
                else if (File.Exists(LicenseFilePath))
                {
                    bool isStillValid = CheckLicenseFileAge(LicenseFilePath, LicenseFilePathTempTime);

                    if (isStillValid)
                    {
                        // A valid cache returns the decrypted server response itself, not a flag
                        // map, so callers receive licence JSON.
                        string returnData = LoadLicense();

                        cwUtil.RunHTMLDialog(
                 @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                 "Days offline: " + daysOffline
             );

                        return returnData;
                    }
                    else
                    {
                        // Past grace, the cached response is still returned unchanged; only the
                        // dialog text differs from the valid case.
                        string defaultJson = LoadLicense();

                        cwUtil.RunHTMLDialog(
                           @"C:\Program Files (x86)\Caseware\Scripts\SA IFRS\HTML\OfflineNova.html",
                           "Offline limit has being reached"
                       );

                        return defaultJson;
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLog("There was an error in  PerformOfflineCheck FN");
                return "";
            }

            return "";
        }

        /// <summary>
        /// This function gets data from license server where product = probe
        /// passes bool out if exist and active
        /// </summary>
        public static bool TryGetIsAllocated(string json, string licenceKey, string authCode, out string tagName, out bool isAllocated)
        {
            // Both outputs start cleared, so a false return always comes with isAllocated false.
            tagName = null;
            isAllocated = false;

            // json must be an object; a null or array value throws, and nothing in this method
            // catches it.
            var responseObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

            if (responseObj.TryGetValue("data", out var dataObj))
            {
                // The data array is mapped onto LicenceInfo; fields missing from an entry keep
                // their defaults, so a missing isAllocated reads as false.
                var licences = JsonConvert.DeserializeObject<List<LicenceInfo>>(dataObj.ToString());

                var filtered = licences
                    .Where(x => x.authorisationCode == authCode)
                    .ToList();

                // Both comparisons are exact and case-sensitive; Main upper-cases AuthCode, so
                // server entries must carry upper-case codes to match. Only the first entry with
                // the key counts: with two entries for one key, unallocated then allocated, the
                // result is false.
                var match = filtered.FirstOrDefault(x => x.licenceKey == licenceKey);
                if (match != null)
                {
                    licenceKey = match.tagName;
                    isAllocated = match.isAllocated;
                    return true;
                }
            }

            return false; // not found

        }

        /// <summary>
        /// Takes in the raw product data and makes it more comprehensible.
        /// </summary>
        public class LicenceInfo
        {
            /// <summary>
            /// Property names mirror the JSON field names of the licence entries that
            /// TryGetIsAllocated deserializes.
            /// </summary>
            public string tagName { get; set; }
            public string licenceKey { get; set; }
            public bool isAllocated { get; set; }
            public string authorisationCode { get; set; }
        }

        /// <summary>
        /// A licence to be allocated to a lock code.
        /// </summary>
        public class LicenceAssignmentRequest
        {
            /// <summary>
            /// Both values are placed straight into the allocation URL path by
            /// UpsertAllocatedUserLicencesAsync.
            /// </summary>
            public string lockCode { get; set; }
            public string sfLicenceId { get; set; }
        }

        /// <summary>
        /// This function decides if the user should make use of new licensing.
        /// </summary>
        public static bool TryGetUseNewLicencing(string json, out bool useNewLicencing,string AuthCode, bool bDebugFolderExists)
        {
            // Cleared first so every return leaves a defined value; Main depends on this to turn
            // isTLFlagered off when nothing matches.
            useNewLicencing = false;

            var responseObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

            if (responseObj.TryGetValue("data", out var dataObj))
            {
                var licences = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataObj.ToString());

                // An empty or null data list skips straight to the 'No data' log and a false
                // return.
                if (licences != null && licences.Count > 0)
                {
                    // Normalize the authorisation code
                    string authCodeUpper = AuthCode?.ToUpperInvariant();

                    if (bDebugFolderExists)
                    {
                        WriteLog("AuthCode in function: " + (string.IsNullOrEmpty(authCodeUpper) ? "" : "****"));
                    }
                    // Find the object matching the authorisationCode
                    var match = licences.FirstOrDefault(x =>
                        x.ContainsKey("authorisationCode") &&
                        x["authorisationCode"] != null &&
                        x["authorisationCode"].ToString().ToUpperInvariant() == authCodeUpper);

                    // Unlike TryGetIsAllocated, this auth code comparison ignores case; the first
                    // matching entry decides.
                    if (match != null && match.TryGetValue("useNewLicencing", out var useNewLicencingRaw))
                    {
                        if (bDebugFolderExists)
                        {
                            WriteLog("Match found: " + (useNewLicencingRaw != null ? useNewLicencingRaw.ToString() : null));
                        }
                        // Accepts a JSON boolean or the string 'true' in any case; any other
                        // value, such as the number 1, leaves the flag false but still returns
                        // true.
                        if (useNewLicencingRaw is bool b)
                        {
                            useNewLicencing = b;
                        }
                        else if (useNewLicencingRaw is string s)
                        {
                            useNewLicencing = s.Equals("true", StringComparison.OrdinalIgnoreCase);
                        }

                        return true;
                    }
                    else
                    {
                        if (bDebugFolderExists)
                        {
                            WriteLog("AuthCode match not found: ");
                        }
                    }
                }
            }
            // Also reached when a match lacked the field, because both non-returning paths fall
            // through to here.
            if (bDebugFolderExists)
            {
                WriteLog("No data found in JSON.");
            }
            return false;
        }


        /// <summary>
        /// Encodes the value to base64 through the CaseWare utilities
        /// </summary>
        public static string CWStreamToBase64(string param)
        {
            // Hands the value to the host utility object's own Base64 encoding.
            CWUtilities cwUtil = new CWUtilities();
            return cwUtil.StreamToBase64(param);
        }

        /// <summary>
        /// Gets the value in the registry saying were the TL toggle is pressed
        /// </summary>
        public static bool IsTemplateLicensingEnabled()
        {
            // Reads HKEY_CURRENT_USER, so the choice is per Windows user; a missing key or any
            // value other than the text '1' means production.
            using (var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\CaseWare International\Templates\Tools"))
            {
                if (key == null) return false;

                var value = key.GetValue("TemplateLicensing");
                return value != null && value.ToString() == "1";
            }
        }

        /// <summary>
        ///  Reusable logging function
        /// </summary>
        public static void WriteLog(string message)
        {
            // Creates the debug folder when it is missing, so every call writes to the log; Main's
            // folder flag only controls the extra detail lines.
            try
            {
                // Base directory of your application
                string appPath = AppDomain.CurrentDomain.BaseDirectory;

                // Debug folder & log file path
                string debugFolderPath = System.IO.Path.Combine(appPath, "debug");
                if (!Directory.Exists(debugFolderPath))
                {
                    Directory.CreateDirectory(debugFolderPath);
                }

                string logPath = System.IO.Path.Combine(debugFolderPath, "debug.log");

                // Add timestamp to the log message
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}{Environment.NewLine}";

                

                // Append to log
                File.AppendAllText(logPath, logEntry, Encoding.UTF8);
            }
            catch
            {
                // Swallow logging errors (so debug logging never breaks flow)
            }
        }




        /// <summary>
        /// Open local file stream
        /// </summary>
        public static CWClient CreateoClient(String sPath2File)
        {
            // Opens the client with fixed credentials first. Any failure is logged and the open is
            // retried without credentials, and a second failure propagates to the caller.
            try
            {
                var wpApp = new CWApplication();
                var client = wpApp.Clients.Open(sPath2File, "YOUR_USER", "YOUR_PASSWORD");


                return client;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                var wpApp = new CWApplication();

                var client = wpApp.Clients.Open(sPath2File);


                return client;
            }
        }

    }
}
