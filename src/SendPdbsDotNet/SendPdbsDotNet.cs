/*
 * Uploads symbol and executable files to a DorteRo server from the command line, or deletes one
 * version's symbols there. Main fills static settings from environment variables, arguments or a
 * Windows credential, checks them, and signs in before any other request; Http keeps the resulting
 * cookie or bearer token and attaches it to later calls. Uploads run as nested parallel loops over
 * filespec patterns and their matching files: each file is zipped, given a debug id by PDBFile or
 * PEFile, announced by POST to get an upload URL, then sent by PUT. Worker threads share a byte
 * counter and two result flags.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using ZipFile = System.IO.Compression.ZipFile;

using PdbLibrary;


namespace SendPdbsDotNet
{
    class Program
    {
        /// <summary>
        /// Sent as the "SendPdbsVersion" field of every upload-URL request; it names the request
        /// format, not the program's own version.
        /// </summary>
        const string SendPdbsWireFormat = "bsv1";
        /// <summary>
        /// Environment defaults only; a later /u, /p or /credentials argument overwrites them, and
        /// among arguments the last one given wins.
        /// </summary>
        static string user = Environment.GetEnvironmentVariable("DorteRoUser");
        static string password = Environment.GetEnvironmentVariable("DorteRoPassword");
        static string database = "";
        static string appname = "";
        static string version = "";
        static string library = "";
        /// <summary>
        /// Relative to the current working directory; it is also the base path for the /l library
        /// file.
        /// </summary>
        static string directory = ".";
        /// <summary>
        /// Semicolon-separated wildcard patterns, each searched on its own, so a file matched by
        /// two patterns is zipped and uploaded twice.
        /// </summary>
        static string files = "*.pdb;*.dll;*.exe";
        static bool searchSubdirectories = false;
        /// <summary>
        /// A value of 1 makes both loop levels serial; any other value caps the per-pattern file
        /// loop, while the pattern loop itself runs at most 5 at once.
        /// </summary>
        static int threads = 20;
        static CompressionLevel compression = CompressionLevel.Optimal;
        static bool removeSymbols = false;
        /// <summary>
        /// Counts attempts, not extra tries: 3 means at most three calls to Http.UploadSymbols per
        /// file, and 0 means none, so every file reports an upload error.
        /// </summary>
        static uint maxRetries = 3;

        /// <summary>
        /// Several upload threads add to this through Interlocked.Add; it is read only after all
        /// loops have finished.
        /// </summary>
        static long totalBytesUploaded = 0;
        /// <summary>
        /// Both flags are reset at the start of UploadSymbols and only ever set to true by workers,
        /// so concurrent writes cannot undo each other.
        /// </summary>
        public static volatile bool atLeastOneFileUploaded = false;
        public static volatile bool fileUploadError = false;

        static Credential ReadCredentials(string application)
        {
            CredentialSafeHandle credentialHandle;
            // CredRead returns false when no generic credential exists under that target name; the
            // handle is still disposed by the using block.
            var result = Advapi32.CredRead(application, CredentialType.Generic, 0, out credentialHandle);
            using (credentialHandle)
            {
                // ReadCreds copies every string before the using block frees the native memory, so
                // the returned Credential points into nothing that is released.
                return result ? ReadCreds(credentialHandle.GetCredential()) : null;
            }
        }

        private static Credential ReadCreds(CREDENTIAL credential)
        {
            // PtrToStringUni returns null for a zero pointer, so a credential without a user name
            // or comment gives null fields.
            var targetName = Marshal.PtrToStringUni(credential.TargetName);
            var userName = Marshal.PtrToStringUni(credential.UserName);
            string credentialBlob = null;
            if (credential.CredentialBlob != IntPtr.Zero)
            {
                // CredentialBlobSize is in bytes and the text is UTF-16, so halving it gives the
                // character count, e.g. a 16-byte blob yields an 8-character password; the length
                // is passed explicitly because the blob is read by size rather than up to a
                // terminator.
                credentialBlob = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            var comment = Marshal.PtrToStringUni(credential.Comment);
            return new Credential(credential.Type, targetName, userName, credentialBlob, comment);
        }


        /// <summary>
        /// Returns 0 on success or help, -1 on bad arguments or any exception that reaches the
        /// outer catch, and 1 when an upload run ends with at least one failed file; some helpers
        /// instead end the process directly with Environment.Exit(-1) or -2.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // Help is shown only for no arguments or a single help flag; a help flag mixed
                // with other options is ignored like any unknown argument.
                if (args.Length == 0 ||
                    (args.Length == 1 && (args[0] == "/?" || args[0] == "/help" || args[0] == "-help" || args[0] == "--help")))
                {
                    usage();
                    return 0;
                }

                // Options are read left to right, and each option that takes a value
                // pre-increments i to consume it. If the value is missing at the end, the option
                // is skipped silently; unrecognized arguments are ignored.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "/u")
                    {
                        if (args.Length > ++i) user = args[i];
                    }
                    else if (args[i] == "/p")
                    {
                        if (args.Length > ++i) password = args[i];
                    }
                    else if (args[i] == "/b")
                    {
                        if (args.Length > ++i) database = args[i];
                    }
                    else if (args[i] == "/a")
                    {
                        if (args.Length > ++i) appname = args[i];
                    }
                    else if (args[i] == "/v")
                    {
                        if (args.Length > ++i) version = args[i];
                    }
                    else if (args[i] == "/l")
                    {
                        if (args.Length > ++i) library = args[i];
                    }
                    else if (args[i] == "/verbose")
                    {
                        Log.setLogLevel(1);
                    }
                    else if (args[i] == "/s")
                    {
                        searchSubdirectories = true;
                    }
                    else if (args[i] == "/threads")
                    {
                        // A non-numeric value makes Convert.ToInt32 throw; the outer catch reports
                        // it and Main returns -1.
                        if (args.Length > ++i) threads = Convert.ToInt32(args[i]);
                    }
                    else if (args[i] == "/compression")
                    {
                        if (args.Length > ++i)
                        {
                            // Matching is case-insensitive; an unrecognized level keeps the
                            // current value and prints nothing.
                            switch (args[i].ToLower())
                            {
                                case "optimal":
                                    Log.Message($"Compression level optimal");
                                    compression = CompressionLevel.Optimal;
                                    break;

                                case "fastest":
                                    Log.Message($"Compression level fastest");
                                    compression = CompressionLevel.Fastest;
                                    break;

                                case "nocompression":
                                    Log.Message($"Compression level nocompression");
                                    compression = CompressionLevel.NoCompression;
                                    break;
                            }
                        }
                    }
                    else if (args[i] == "/credentials")
                    {
                        if (args.Length > ++i)
                        {
                            // On success this replaces both user and password, including values
                            // taken from the environment or an earlier /u or /p.
                            var cred = ReadCredentials(args[i]);
                            if (cred == null)
                            {
                                Log.Message("ERROR: Unable to retrieve Windows Generic credentials for '" + args[i] + "'");
                                return -1;
                            }
                            user = cred.UserName;
                            password = cred.Password;
                        }
                    }
                    else if (args[i] == "/d")
                    {
                        if (args.Length > ++i) directory = args[i];
                    }
                    else if (args[i] == "/f")
                    {
                        if (args.Length > ++i) files = args[i];
                    }
                    else if (args[i] == "/c")
                    {
                        if (args.Length > ++i)
                        {
                            try
                            {
                                // UInt32.Parse rejects negative and non-numeric values, which end
                                // the program with -1.
                                maxRetries = UInt32.Parse(args[i]);
                            }
                            catch
                            {
                                Log.Message("Error parsing RETRIES (" + args[i] + ")");
                                return -1;
                            }
                        }
                    }
                    else if (args[i] == "/r")
                    {
                        // Selects removal instead of upload; the file-search options then have no
                        // effect.
                        removeSymbols = true;
                    }
                }

                // Checks run after all arguments are parsed, so values may come from the
                // environment or from arguments in any order.
                if (string.IsNullOrEmpty(user))
                {
                    Log.Message("ERROR: The /u (user) or /credentials argument must be specified or set by environment variable 'DorteRoUser'");
                    return -1;
                }

                if (string.IsNullOrEmpty(password))
                {
                    Log.Message("ERROR: The /p (password) or /credentials argument must be specified or set by environment variable 'DorteRoPassword'");
                    return -1;
                }
                if (string.IsNullOrEmpty(database))
                {
                    Log.Message("ERROR: The /b (database) argument must be specified");
                    return -1;
                }
                if (string.IsNullOrEmpty(appname))
                {
                    Log.Message("ERROR: The /a (appname) argument must be specified");
                    return -1;
                }
                // Together with the next check, exactly one of /v and /l must be given.
                if (string.IsNullOrEmpty(version) && string.IsNullOrEmpty(library))
                {
                    Log.Message("ERROR: Either the /v (version) or /l (library) argument must be specified");
                    return -1;
                }
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(library))
                {
                    Log.Message("ERROR: The /v (version) and /l (library) arguments are mutually exclusive");
                    return -1;
                }

                if (!string.IsNullOrEmpty(library))
                {
                    // The library is looked up relative to /d; a rooted /l path stands alone,
                    // because Path.Combine drops the first part when the second is rooted.
                    library = Path.Combine(directory, library);

                    try
                    {
                        FileVersionInfo fInfo = FileVersionInfo.GetVersionInfo(library);
                        version = String.Format("{0}.{1}.{2}.{3}", fInfo.FileMajorPart, fInfo.FileMinorPart, fInfo.FileBuildPart, fInfo.FilePrivatePart);
                    }
                    catch
                    {
                        Log.Message("ERROR: unable to obtain version info for LIBRARY " + library);
                        return -1;
                    }
                }

                // Must run before removal or upload, because it creates the cookie session or
                // bearer token that every later Http request sends.
                AuthorizeOrExit();

                if (removeSymbols)
                {
                    return RemoveSymbols();
                }
                else
                {
                    return UploadSymbols();
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the parallel upload loops arrive here as AggregateException, and
                // the "No files match" exception arrives here too. The inner exception is logged
                // in full, stack trace included, through its ToString.
                Log.Message("ERROR: " + ex.Message);
                if (ex.InnerException != null)
                {
                    Log.Message(String.Format("Inner exception: {0}", ex.InnerException));
                }
                return -1;
            }
        }


        /// <summary>
        /// Validate user credentials (email/password or OAuth client ID/secret) against app.dortero.com 
        /// </summary>
        private static void AuthorizeOrExit()
        {
            bool isAuthorized = false;
            // A user name containing '@' is treated as an email login that yields a session
            // cookie; anything else is an OAuth client ID and secret that yield a bearer token.
            if (user.Contains("@"))
            {
                isAuthorized = Http.AuthenticateUser(user, password);
            }
            else
            {
                isAuthorized = Http.AuthorizeClient(user, password);
            }

            if (!isAuthorized)
            {
                Log.Message("Error logging into server.  Please check credentials.");
                // Ends the process directly with -1 instead of returning to Main.
                Environment.Exit(-1);
            }
        }
        /// <summary>
        /// Output command line usage for console application.
        /// </summary>
        private static void usage()
        {
            Console.WriteLine("\n\tUSAGE: This utility searches your build tree for Windows symbol/executable");
            Console.WriteLine("\tfiles and uploads them to the DorteRo server.");

            Console.WriteLine("\n\t Specify DorteRo credentials using either:");
            Console.WriteLine("\t /u USER or environment variable 'DorteRoUser'");
            Console.WriteLine("\t /p PASSWORD or environment variable 'DorteRoPassword'");
            Console.WriteLine("\t -or-");
            Console.WriteLine("\t /credentials WINDOWS-CREDENTIAL-MANAGER-GENERIC-CREDENTIALS");

            Console.WriteLine("\n\t Note: The user/password values can also be specificed using an OAuth clientID/clientSecret");

            Console.WriteLine("\n\tOther required parameters:");
            Console.WriteLine("\t /b DATABASE  DorteRo database");
            Console.WriteLine("\t /a APPNAME   AppName for the symbol files (e.g. /a MyApp)");
            Console.WriteLine("\t /v VERSION   Version number of AppName (e.g. /v 1.0), required if /l not set");
            Console.WriteLine("\t /l LIBRARY   Library from which to extract file version info (e.g. /l MyApp.exe), required if /v not set");

            Console.WriteLine("\n\tUpload is the default action, modify using the following parameters:");
            Console.WriteLine("\t /s           Search subdirectories, default off");
            Console.WriteLine("\t /d PATH      Folder to search, defaults to current folder");
            // The defaults printed are the current static values, which are unchanged because
            // usage runs only before any argument is parsed.
            Console.WriteLine("\t /f FILESPEC  Files to search, defaults to \"" + files + "\"");
            Console.WriteLine($"\t /compression LEVEL  Optimal, fastest, or nocompression, defaults to {compression}");
            Console.WriteLine($"\t /threads NUM Threads used during upload, defaults to {threads}");
            Console.WriteLine($"\t /c RETRIES   Maximum retries to attempt for each file upload, defaults to {maxRetries}.");

            Console.WriteLine("\n\tTo remove symbols from DorteRo use the following single parameter:");
            Console.WriteLine("\t /r           Removes all symbols for specified AppName, AppVersion, Database");

            Console.WriteLine("\n\tThe log level can be modified with:");
            Console.WriteLine("\t /verbose     Use for additional diagnostics");

            Console.WriteLine("\n\t" + SendPdbsVersionInfo);
        }

        public static string SendPdbsVersionInfo
        {
            get
            {
                FileVersionInfo fInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return String.Format("SendPdbs version {0}.{1}.{2}.{3}", fInfo.ProductMajorPart, fInfo.ProductMinorPart, fInfo.ProductBuildPart, fInfo.ProductPrivatePart);
            }
        }

        public static class Http
        {
            static string uriBase = Environment.GetEnvironmentVariable("DorteRoServer") ?? "app.dortero.com";
            static string SymbolUriSpec = uriBase + "/api/symbols.php";
            static string AuthenticateUriSpec = uriBase + "/api/authenticate.php";
            static string AuthorizeUriSpec = uriBase + "/oauth2/authorize.php";

            /// <summary>
            /// These three are set only during authorization, before any upload thread starts, and
            /// afterwards they are only read.
            /// </summary>
            static System.Net.CookieContainer cookieContainer = null;
            static string token_type = null;
            static string access_token = null;

            /// <summary>
            /// Attempts to authenticate user/password against app.dortero.com
            /// </summary>
            /// <returns> returns true of user is authenticated, otherwise false </returns>
            public static bool AuthenticateUser(string username, string passwd)
            {
                // A container that already exists returns true without contacting the server
                // again. The container is created before the POST so that Request attaches it and
                // captures the session cookie the login response sets.
                if (cookieContainer == null)
                {
                    cookieContainer = new System.Net.CookieContainer();

                    var postParameters = new Dictionary<string, string>();
                    postParameters.Add("email", Uri.EscapeDataString(username));
                    postParameters.Add("password", Uri.EscapeDataString(passwd));
                    var response = Http.PostRequest(AuthenticateUriSpec, postParameters);
                    // Only a body of exactly "true" counts as success; any other body, including
                    // Request's error text, discards the container so no cookies are sent later.
                    if (response.CompareTo("true") != 0)
                    {
                        cookieContainer = null;
                        return false;
                    }
                }
                return true;
            }
        
            /// <summary>
            /// Validates OAuth credentials against app.dortero.com
            /// </summary>
            /// <returns> returns true of credentials are OAuth authenticated, otherwise false </returns>
            public static bool AuthorizeClient(string username, string passwd)
            {
                // Every failure ends in false: a response that is not a JSON object of strings, a
                // missing key, or Request's error text that fails to parse.
                try
                {
                    var postParameters = new Dictionary<string, string>();
                    postParameters.Add("client_id", username);
                    postParameters.Add("client_secret", passwd);
                    postParameters.Add("grant_type", "client_credentials");

                    var response = Http.PostRequest(AuthorizeUriSpec, postParameters);
                    var ser = new JavaScriptSerializer();
                    Dictionary<String, String> dict;
                    dict = ser.Deserialize<Dictionary<string, string>>(response);
                    // Request later sends these as "Authorization: <token_type> <access_token>",
                    // e.g. "Bearer abc123".
                    token_type = dict["token_type"];
                    access_token = dict["access_token"];
                    return true;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            /// <summary>
            /// Instructs app.dortero.com to remove all symbols associated with application and version
            /// </summary>
            /// <returns> returns true if symbols removed.  Should be idempotent, will not fail if versions symbols were never uploaded. </returns>
            public static bool RemoveSymbols(string database, string appName, string appVersion)
            {
                // Each query value is percent-escaped, so characters such as '&' or '=' in a name
                // cannot split it into extra parameters.
                var response = Http.DeleteRequest(SymbolUriSpec + $"?dbName={EscapeFormField(database)}" + $"&appName={EscapeFormField(appName)}" + $"&appVersion={EscapeFormField(appVersion)}");
                var ser = new JavaScriptSerializer();
                // A response that is not JSON, such as Request's error text, throws here; the
                // exception reaches Main, which returns -1.
                var dict = ser.Deserialize<Dictionary<string, string>>(response);
                string status = "Failed";
                // Only the "Status" key matters; if it is absent the status stays "Failed", and it
                // is compared with "Success" ignoring case.
                foreach (string key in dict.Keys)
                {
                    if (key == "Status")
                    {
                        status = dict[key];
                        break;
                    }
                }

                if (String.Compare(status, "Success", true) == 0)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Uploads a symbol file zip to the DorteRo upload server.
            /// Retries uploads up to <see cref="maxRetries"/> in case of server or transmission errors.
            /// </summary>
            /// <param name="fileInfo">info about file.  Includes name, last write time, and bytes in file</param>
            /// <param name="dbgId">identifier used to associate symbol data with minidump.  This id is embedded in the exe and contained in the DorteRo Minidump header.</param>
            /// <param name="zipArchive">file name of zip archive to upload</param>
            /// <param name="tid">name to identify thread id uploading this file</param>
            public static bool UploadSymbolsWithRetry(FileInfo fileInfo, String dbgId, string zipArchive, string tid)
            {
                // An attempt that returns false is retried at once with no wait; an attempt that
                // throws waits 2 s, then 4 s, and so on. With 3 attempts, exceptions on the first
                // two sleep 2000 and 4000 ms, and an exception on the third ends the process with
                // -1.
                bool success = false;
                // Size and time stamp describe the original file, not its zip.
                long size = fileInfo.Length;
                long lastModified = Program.getUnixTimestamp(fileInfo.LastWriteTimeUtc);
                string moduleName = fileInfo.Name;

                // A process-wide setting that each upload thread writes; UploadSymbols later
                // raises it to 50.
                ServicePointManager.DefaultConnectionLimit = 25;

                Log.Message(tid + " Uploading " + fileInfo.FullName + " (" + zipArchive + ") GUID " + dbgId);

                for (int retryCount = 0; retryCount < maxRetries; retryCount++)
                {
                    try
                    {
                        success = UploadSymbols(Program.database, Program.appname, Program.version, size, lastModified, dbgId, moduleName, zipArchive, tid);
                        if (success)
                        {
                            break;
                        }
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount + 1 == maxRetries)
                        {
                            Log.Message(tid + " Exception during Http Request: " + e.Message);
                            Environment.Exit(-1);
                        }
                        else
                        {
                            Log.Verbose(tid + " Retrying Http Request: " + e.Message);
                            // backfoff linearly
                            Thread.Sleep((retryCount + 1) * 2000);
                        }
                        
                    }
                }

                if (!success)
                {
                    Log.Message(tid + " Error uploading symbols.");
                    return false;
                }
                return true;
            }

            /// <summary>
            /// given symbol file and attributes, contact server and handshake and upload zip file containing symbol files
            /// </summary>
            /// <param name="dbgId">identifier used to associate symbol data with minidump.  This id is embedded in the exe and contained in the DorteRo Minidump header.</param>
            /// <param name="zipArchive">file name of zip archive to upload</param>
            /// <param name="tid">name to identify thread id uploading this file</param> 
            public static bool UploadSymbols(string database, string appname, string version, long size, long lastModified, string dbgId, string moduleName, string zipArchive, string tid)
            {
                // Uploads in two steps: a POST of the file's metadata asks the server for an
                // upload URL, then the zip is sent to that URL with a PUT.
                Log.Verbose(tid + " Fetching upload url for " + zipArchive);

                var postParameters = new Dictionary<string, string>();
                postParameters.Add("dbName", database);
                postParameters.Add("appName", appname);
                postParameters.Add("appVersion", version);
                postParameters.Add("size", size.ToString());
                // symFileName carries the temporary zip's random name; the original file name
                // travels as moduleName.
                postParameters.Add("symFileName", zipArchive);
                postParameters.Add("lastModified", lastModified.ToString());
                postParameters.Add("dbgId", dbgId);
                postParameters.Add("moduleName", moduleName);
                postParameters.Add("SendPdbsVersion", SendPdbsWireFormat);

                var response = Http.PostRequest(SymbolUriSpec, postParameters);
                Log.Verbose("json response: " + response);


                string keyUrl = null;
                string keyError = null;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                try
                {
                    // The response must be a flat JSON object of strings. Anything else, including
                    // Request's error text, ends the whole process with -2, which also stops
                    // uploads running on other threads.
                    var dict = ser.Deserialize<Dictionary<string, string>>(response);
                    foreach (string key in dict.Keys)
                    {
                        switch (key)
                        {
                            case "url":
                                keyUrl = dict[key];
                                break;

                            case "Error":
                                keyError = dict[key];
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Message("Invalid response from server: " + response + ", " + e.Message);
                    Environment.Exit(-2);
                }

                // A reply without "url" ends the process with -2, after logging the server's
                // "Error" text if it sent one.
                if (keyUrl == null)
                {
                    Log.Message(tid + " Unable to retrieve upload URL for " + Http.SymbolUriSpec);
                    if (keyError != null)
                    {
                        Log.Message(keyError);
                    }
                    Environment.Exit(-2);
                }

                Log.Verbose(tid + " Upload url: " + keyUrl);

                // TLS 1.2 is set process-wide before the PUT connection is opened.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                long bytesWritten = 0;
                double began = DateTime.Now.Ticks;
                // The PUT carries the session cookies only; unlike Request, it adds no
                // Authorization header.
                System.Net.HttpWebRequest putRequest = System.Net.WebRequest.Create(keyUrl) as System.Net.HttpWebRequest;
                putRequest.Method = "PUT";
                putRequest.ContentType = "application/zip, application/octet-stream";
                // Check for cookies and pass the cookie container if authenticated
                putRequest.CookieContainer = Http.cookieContainer;
                // Uploading symbol information is a long running operation, set timeout to 1 hour
                putRequest.Timeout = 3600000;

                // The zip is streamed in 8000-byte chunks, so it is never held whole in memory;
                // bytesWritten counts what was actually sent.
                using (Stream requestStream = putRequest.GetRequestStream())
                {
                    // Stream to read file
                    byte[] buffer = new byte[8000];
                    using (FileStream fileStream = new FileStream(zipArchive, FileMode.Open, FileAccess.Read))
                    {
                        int bytesRead = 0;
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            requestStream.Write(buffer, 0, bytesRead);
                            bytesWritten += bytesRead;
                        }
                        fileStream.Close();
                    }
                    requestStream.Close();
                }
                // Error statuses make GetResponse throw, which UploadSymbolsWithRetry treats as a
                // retryable failure; a success code other than 200 returns false instead.
                System.Net.HttpWebResponse resp = putRequest.GetResponse() as System.Net.HttpWebResponse;
                bool successStatus = resp.StatusCode == System.Net.HttpStatusCode.OK;
                resp.Close();

                // Elapsed seconds and rate, e.g. 2,097,152 bytes in 4 s gives 2097152 / (4 × 1024)
                // = 512 kb/sec.
                double duration = (DateTime.Now.Ticks - began) / TimeSpan.TicksPerSecond;
                double kbPerSec = (bytesWritten) / (duration * 1024);

                Log.Verbose($"{tid}  {bytesWritten} bytes uploaded at {kbPerSec} kb/sec");
                Interlocked.Add(ref Program.totalBytesUploaded, bytesWritten);

                return successStatus;
            }

            public static string GetRequest(String server)
            {
                return Http.Request(server, "GET");
            }
            public static string PostRequest(String server, Dictionary<String, String> postParameters)
            {
                return Http.Request(server, "POST", postParameters);
            }

            public static string DeleteRequest(String server)
            {
                return Http.Request(server, "DELETE");
            }

            /// <summary>
            /// Besides '&amp;', '=' and '+', spaces become %20 and non-ASCII characters become
            /// UTF-8 percent sequences, so the result is pure ASCII, which Request's ASCIIEncoding
            /// of the body depends on.
            /// </summary>
            public static String EscapeFormField(string value)
            {
                // Uri.EscapeDataString() encodes '&', '=' and '+' as well, so a value stays one form field.
                return Uri.EscapeDataString(value);
            }

            /// <summary>
            /// Never throws for request problems. Any failure, including an error status that makes
            /// GetResponse throw, comes back as text starting "Exception during Http Request:", and
            /// a non-200 success code returns "". Callers detect failure by comparing the text or
            /// failing to parse it.
            /// </summary>
            public static String Request(String server, String method, Dictionary<String, String> postParameters = null)
            {
                string result = "";
                try
                {
                    // server is a host plus path and optional query; only HTTPS is used.
                    var request = (HttpWebRequest)System.Net.WebRequest.Create(new System.Uri("https://" + server));
                    request.Accept = "*/*";
                    request.AllowAutoRedirect = true;
                    request.UserAgent = "http_requester/0.1";
                    request.Timeout = 60000;

                    request.Method = method;
                    // Check for cookies and pass the cookie container if authenticated
                    request.CookieContainer = cookieContainer;
                    // Set only after AuthorizeClient has succeeded; email logins rely on the
                    // cookie container instead.
                    if (access_token != null && token_type != null)
                    {
                        request.Headers["Authorization"] = token_type + " " + access_token;
                    }

                    if (postParameters != null)
                    {
                        string postData = "";
                        // Builds "k1=v1&k2=v2" in the dictionary's enumeration order, e.g. {email:
                        // a, password: b} becomes "email=a&password=b".
                        foreach (String key in postParameters.Keys)
                        {
                            if (!String.IsNullOrEmpty(postData))
                            {
                                postData += "&";
                            }
                            postData += EscapeFormField(key) + "=" + EscapeFormField(postParameters[key]);
                        }

                        // An empty dictionary sends no body and no content type.
                        if (postData.Length > 0)
                        {
                            request.ContentType = "application/x-www-form-urlencoded";

                            // Create POST data and convert it to a byte array.
                            byte[] byteArray = new ASCIIEncoding().GetBytes(postData);
                            // Set the ContentLength property of the HttpWebRequest.
                            request.ContentLength = byteArray.Length;

                            // Get the request stream and write the POST data
                            Stream dataStream = request.GetRequestStream();
                            dataStream.Write(byteArray, 0, byteArray.Length);
                            dataStream.Close();
                        }
                    }

                    var response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // The body is read as text with StreamReader's default UTF-8 decoding.
                        result = (new StreamReader(response.GetResponseStream())).ReadToEnd();
                    }
                    else
                    {
                        Log.Verbose($"HttpStatusCode={response.StatusCode}");
                    }
                    response.Close();
                }
                catch (System.Exception e)
                {
                    result = "Exception during Http Request: " + e.Message;
                }
                return result;
            }
        }

        /// <summary>
        /// Runs the outer loop over filespec patterns; each pattern's files are handled by an inner
        /// parallel loop in UploadFileSpec.
        /// </summary>
        static int UploadSymbols()
        {
            // Only use multiple threads if requested
            Log.Message($"Upload started with {threads} threads");

            var startTime = DateTime.Now.Ticks;

            var po = new ParallelOptions();
            if (threads == 1)
            {
                po.MaxDegreeOfParallelism = 1;
            }
            else
            {
                po.MaxDegreeOfParallelism = 5;
            }

            atLeastOneFileUploaded = false;
            fileUploadError = false;

            // RemoveEmptyEntries drops blank patterns, so "*.pdb;;" gives just "*.pdb". A list
            // with no patterns runs nothing and then fails the check below.
            System.Threading.Tasks.Parallel.ForEach(files.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries), po, item =>
            {
                UploadFileSpec(item);
            });

            // The flag is set once an upload attempt returns, whether it succeeded or not, so this
            // throws only when no file reached the upload step. Main turns the exception into -1.
            if (!atLeastOneFileUploaded)
            {
                throw new System.Exception("No files match filespec " + files);
            }

            // stats
            {
                TimeSpan delta = new TimeSpan(DateTime.Now.Ticks - startTime);
                var timeString = string.Format("{0:D2}h:{1:D2}m:{2:D2}s", delta.Hours, delta.Minutes, delta.Seconds);
                // Integer division to kilobytes, e.g. 5000 bytes becomes 4 kb; the rate below uses
                // this truncated value.
                totalBytesUploaded /= 1024;
                double kbPerSec = (totalBytesUploaded / delta.TotalSeconds);
                Log.Message($"Upload completed in {timeString}. {totalBytesUploaded} kb uploaded at {kbPerSec} kb/sec");

                // Returns 1 when any file failed, even if others were uploaded.
                if (fileUploadError)
                {
                    return 1;
                }
                return 0;
            }
        }

        static void UploadFileSpec(string filespec)
        {
            DirectoryInfo dir = new DirectoryInfo(directory);
            var po = new ParallelOptions();
            // Limits only this pattern's file loop; several patterns may run their own loops at
            // the same time.
            po.MaxDegreeOfParallelism = Program.threads; // Might get cut down by thread pool scheduler

            // tolerate missing files (progressive build) by only uploading available .PDB files
            FileInfo[] files = dir.GetFiles(filespec, searchSubdirectories ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
            // A pattern with no matches only warns; the run fails later only if no pattern reached
            // an upload.
            if (files.Count() == 0)
            {
                Log.Message("Warning: no file(s) found corresponding to filespec (" + filespec + ")");
                return;
            }
            System.Threading.Tasks.Parallel.ForEach(files, po, item =>
            {
                ZipAndUpload(item);
            });
        }

        static void ZipAndUpload(FileInfo fileInfo)
        {
            // CurrentId is non-null because the body runs inside a Parallel.ForEach task. One task
            // can process several files, so the id labels a worker, not a file.
            int tid = System.Threading.Tasks.Task.CurrentId.Value;
            Log.Message($"tid:{tid} File '{fileInfo.FullName}'");

            bool successStatus = false;
            Log.Verbose($"tid:{tid} Zipping file '{fileInfo.FullName}'");
            // The zip is written to the current working directory, not to /d; a failure while
            // zipping throws out of this method and reaches Main.
            string zipFile = createSymbolFileZip(fileInfo.FullName, fileInfo.Name);
            if (zipFile != null)
            {
                try
                {
                    Log.Message($"tid:{tid} Zip completed for file '{fileInfo.FullName}'");

                    // A PDB that cannot be parsed gets a fixed placeholder id, while an unparsable
                    // EXE or DLL throws, which the catch below turns into exit -1.
                    string dbgId = getSymbolFileGuid(fileInfo);
                    Log.Verbose($"tid:{tid} GUID '{dbgId}'");

                    successStatus = Http.UploadSymbolsWithRetry(fileInfo, dbgId, zipFile, $"tid:{tid}");
                    // Set after the attempt whatever its outcome; a failure is recorded separately
                    // through successStatus.
                    atLeastOneFileUploaded = true;
                }
                catch (Exception e)
                {
                    Log.Message($"tid:{tid} Failed uploading '{fileInfo.FullName}'. {e.Message}");
                    Environment.Exit(-1);
                }
                finally
                {
                    // Windows often maintains a lock on the zip file.  We attempt to close and remove the file
                    // for 3 times.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            // File.Delete does not throw when the file is already gone. If all
                            // three attempts, 2 s apart, fail, the zip is left in the working
                            // directory with only a verbose message.
                            File.Delete(zipFile);
                            break;
                        }
                        catch (Exception e)
                        {
                            Log.Verbose($"tid:{tid} Delete of '{zipFile}' failed with error {e.Message}.  Retrying");
                            Thread.Sleep(2000);
                        }
                    }
                }
            }
            else
            {
                Log.Message($"tid:{tid} Zip failed for file '{fileInfo.FullName}'");
            }

            // Covers both a zip that was never created and an upload that returned false.
            if (!successStatus)
            {
                fileUploadError = true;
            }
        }

        static string getSymbolFileGuid(FileInfo fInfo)
        {
            // The extension is compared in lower case, so ".PDB" and ".Dll" match. Any other
            // extension, possible through /f, yields "" and is still uploaded.
            switch (fInfo.Extension.ToLowerInvariant())
            {
                case ".pdb":
                    {
                        string Id;
                        try
                        {
                            PDBFile pdbfile = new PDBFile(fInfo.FullName);
                            // E.g. a GUID with age 2 gives its 32 hex digits followed by "2".
                            Id = pdbfile.guid.Value();
                        }
                        catch (Exception e)
                        {
                            Id = "000000000000000000000000000000000";
                        }
                        return Id;
                    }
                case ".exe":
                case ".dll":
                    {
                        // Exceptions from PEFile propagate to ZipAndUpload.
                        PEFile pefile = new PEFile(fInfo.FullName);

                        // E.g. time stamp 0x5F3A1B2C and image size 0x1A000 give "5F3A1B2C1A000".
                        return pefile.guid();
                    }
            }
            return "";
        }

        static long getUnixTimestamp(DateTime time)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            // ToUniversalTime leaves a UTC value unchanged, and the cast drops fractional seconds,
            // e.g. 90.9 s after the epoch gives 90.
            return (long)(time.ToUniversalTime() - epoch).TotalSeconds;
        }

        static string createSymbolFileZip(string fullPathName, string fileName)
        {
            // Eight random characters in upper case, a dash, the UTC time to the second, then
            // ".zip". The random part keeps concurrent threads from colliding, though
            // FileMode.Create would overwrite a name that already exists.
            string fileSpec = Path.GetRandomFileName().Substring(0, 8).ToUpper()
                                + "-"
                                + string.Format("{0:yyyy-MM-dd-HH-mm-ss}", DateTime.UtcNow)
                                + ".zip";
            using (FileStream zipToOpen = new FileStream(fileSpec, FileMode.Create))
            {
                // Disposing the ZipArchive writes the archive's directory before the stream
                // closes; without it the zip would be unreadable.
                using (Stream s = zipToOpen)
                using (ZipArchive zipArchive = new ZipArchive(s, ZipArchiveMode.Create))
                {
                    // The entry is stored under the bare file name, so subfolder paths found with
                    // /s are not kept inside the zip.
                    zipArchive.CreateEntryFromFile(fullPathName, fileName, compression);
                }
            }
            return fileSpec;
        }

        static int RemoveSymbols()
        {
            // version is either the /v value or the one Main derived from the /l library.
            if (Http.RemoveSymbols(database, appname, version))
            {
                Log.Message("Symbols removed");
                return 0;
            }
            else
            {
                Log.Message("Error removing symbols");
                return -1;
            }
        }
    }
}

namespace PdbLibrary
{
    public static class PdbSignature
    {
        /// <summary>
        /// A 32-byte magic that PDBFile compares with the file's first bytes; its length also sets
        /// how many header bytes are read.
        /// </summary>
        public static byte[] signature =
        {
            (byte) 'M', (byte) 'i', (byte) 'c', (byte) 'r',
            (byte) 'o', (byte) 's', (byte) 'o', (byte) 'f',
            (byte) 't', (byte) ' ', (byte) 'C', (byte) '/',
            (byte) 'C', (byte) '+', (byte) '+', (byte) ' ',
            (byte) 'M', (byte) 'S', (byte) 'F', (byte) ' ',
            (byte) '7', (byte) '.', (byte) '0', (byte) '0',
            (byte) '\r', (byte) '\n', (byte) 0x1A, (byte) 'D',
            (byte) 'S', (byte) 0, (byte) 0, (byte) 0
        };
    }


    /// <summary>
    /// Every read seeks to an absolute offset first, so calls do not depend on earlier stream
    /// positions. Values are decoded with BitConverter in machine byte order.
    /// </summary>
    public static class ReadHelper
    {
        public static Int32 ReadInt32(FileStream fp, UInt32 fileReadOffset)
        {
            return ReadInt32Array(fp, fileReadOffset, 1)[0];
        }
        public static Int32[] ReadInt32Array(FileStream fp, UInt32 fileReadOffset, UInt32 numIntsToRead)
        {
            byte[] bytes = new byte[4 * numIntsToRead];
            fp.Seek(fileReadOffset, SeekOrigin.Begin);
            // A short read returns null, so the single-value wrappers throw NullReferenceException
            // when indexing it; PDBFile and PEFile callers see that as a parse failure.
            if (fp.Read(bytes, 0, (int)numIntsToRead * 4) != numIntsToRead * 4)
                return null;

            Int32[] values = new Int32[numIntsToRead];

            for (int i = 0; i < numIntsToRead; ++i)
                values[i] = BitConverter.ToInt32(bytes, i * 4);

            return values;
        }

        public static UInt32 ReadUInt32(FileStream fp, UInt32 fileReadOffset)
        {
            return ReadUInt32Array(fp, fileReadOffset, 1)[0];
        }
        public static UInt32[] ReadUInt32Array(FileStream fp, UInt32 fileReadOffset, UInt32 numIntsToRead)
        {
            byte[] bytes = new byte[4 * numIntsToRead];
            fp.Seek(fileReadOffset, SeekOrigin.Begin);
            if (fp.Read(bytes, 0, (int)numIntsToRead * 4) != numIntsToRead * 4)
                return null;

            UInt32[] values = new UInt32[numIntsToRead];

            for (int i = 0; i < numIntsToRead; ++i)
                values[i] = BitConverter.ToUInt32(bytes, i * 4);

            return values;
        }

    }

    /// <summary>
    /// The id a symbol store keys a PDB by: its GUID and age.
    /// </summary>
    public class PdbGuid
    {
        Guid signature;
        UInt32 age;

        public PdbGuid(Guid signature, UInt32 age)
        {
            this.signature = signature;
            this.age = age;
        }

        /// <summary>
        /// The GUID's 32 hex digits followed by the age in hex, upper case.
        /// </summary>
        public string Value()
        {
            // ToString("N") gives 32 hex digits without hyphens; the age is unpadded hex, so age 1
            // adds "1" and age 26 adds "1A".
            return signature.ToString("N").ToUpperInvariant() + age.ToString("X");
        }
    }

    /// <summary>
    /// Reads the debug id of an MSF 7.00 (PDB) file from its PDB info stream (stream 1).
    /// </summary>
    public class PDBFile
    {
        public PdbGuid guid;

        public PDBFile(string path)
        {
            using (FileStream fp = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] header = new byte[PdbSignature.signature.Length];
                if (fp.Read(header, 0, header.Length) != header.Length || !header.SequenceEqual(PdbSignature.signature))
                    throw new InvalidDataException(path + " is not an MSF 7.00 PDB file");

                // The header fields after the 32-byte magic are the block size at 32, the
                // directory's byte count at 44, and the block holding the directory's block list
                // at 52.
                UInt32 blockSize = ReadHelper.ReadUInt32(fp, 32);
                UInt32 numDirectoryBytes = ReadHelper.ReadUInt32(fp, 44);
                UInt32 blockMapAddr = ReadHelper.ReadUInt32(fp, 52);
                // The directory's block count is rounded up, e.g. 5000 bytes with 4096-byte blocks
                // needs 2 blocks, whose numbers are read from the block map.
                UInt32[] directoryBlocks = ReadHelper.ReadUInt32Array(fp, blockMapAddr * blockSize, (numDirectoryBytes + blockSize - 1) / blockSize);

                // The stream directory is spread over its blocks; this reads one of its uint32s.
                Func<UInt32, UInt32> directory = offset => ReadHelper.ReadUInt32(fp, directoryBlocks[offset / blockSize] * blockSize + offset % blockSize);

                // The directory holds the stream count, then one size per stream, then each
                // stream's block numbers in order. A directory offset such as 4100 with 4096-byte
                // blocks maps to byte 4 of its second block.
                UInt32 numStreams = directory(0);
                // Stream 1's block list follows the sizes and stream 0's block list.
                UInt32 stream0Blocks = (directory(4) + blockSize - 1) / blockSize;
                // For example, 10 streams and a 9000-byte stream 0 in 4096-byte blocks give 3
                // blocks, so stream 1's first block number sits at 4 + 40 + 12 = 56. Only that
                // first block is read, because the needed fields lie in the stream's first 28
                // bytes.
                UInt32 infoStream = directory(4 + 4 * numStreams + 4 * stream0Blocks) * blockSize;

                // The PDB info stream holds its version at 0, a time stamp at 4, the age at 8 and
                // the 16-byte GUID at 12.
                UInt32 age = ReadHelper.ReadUInt32(fp, infoStream + 8);
                byte[] signature = new byte[16];
                fp.Seek(infoStream + 12, SeekOrigin.Begin);
                if (fp.Read(signature, 0, signature.Length) != signature.Length)
                    throw new InvalidDataException(path + " has no PDB info stream");
                // new Guid(byte[]) reads the first three GUID fields little-endian, matching their
                // layout on disk.
                guid = new PdbGuid(new Guid(signature), age);
            }
        }
    }

    /// <summary>
    /// Reads the symbol-store id of a PE (EXE/DLL) file: its time stamp and image size.
    /// </summary>
    public class PEFile
    {
        UInt32 timeDateStamp;
        UInt32 sizeOfImage;

        public PEFile(string path)
        {
            using (FileStream fp = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // The 32-bit value at 0x3C of the DOS header is the file offset of the PE
                // signature.
                UInt32 peHeader = (UInt32)ReadHelper.ReadInt32(fp, 0x3C);
                if (ReadHelper.ReadUInt32(fp, peHeader) != 0x00004550) // "PE\0\0"
                    throw new InvalidDataException(path + " is not a PE file");
                // The time stamp lies 4 bytes into the COFF header that follows the 4-byte
                // signature. SizeOfImage is 56 bytes into the optional header, which starts 24
                // bytes after the signature; that offset is the same for 32-bit and 64-bit images.
                timeDateStamp = ReadHelper.ReadUInt32(fp, peHeader + 8);
                sizeOfImage = ReadHelper.ReadUInt32(fp, peHeader + 24 + 56);
            }
        }

        /// <summary>
        /// The time stamp as 8 hex digits followed by the image size in hex, upper case.
        /// </summary>
        public string guid()
        {
            // The time stamp is padded to 8 digits; the image size is not padded.
            return timeDateStamp.ToString("X8") + sizeOfImage.ToString("X");
        }
    }
}
