using System;
using System.IO;
/// Writes messages to console based on specified log level
public static class Log
{
    /// <summary>
    /// Any value above zero enables verbose output; the only caller that changes it sets 1 for
    /// /verbose.
    /// </summary>
    static int LogLevel = 0;

    /// <summary>
    /// Set log level.  Verbose messages will only be written if <see cref="LogLevel"/> is set one or above.
    /// </summary>
    /// <param name="level"> Sets log level </param>
    public static void setLogLevel(int level)
    {
        LogLevel = level;
    }

    /// <summary>
    /// Prefixes message will with timestamp and writes to Console
    /// </summary>
    /// <param name="message"> text string to write to console</param>
    public static void Message(string message)
    {
        Console.WriteLine("{0}: {1}", DateTime.Now, message);
    }

    /// <summary>
    /// When <see cref="LogLevel"/> set to positive value, prints message to console
    /// </summary>
    /// <param name="message"> text string to write to console</param>
    public static void Verbose(string message)
    {
        // Verbose messages are dropped while the level stays at zero.
        if (LogLevel > 0)
        {
            Message(message);
        }
    }
}

/// <summary>
/// Helper class to simplify uploading symbolic debug
/// information to Amazon Web Service S3 bucket.
/// </summary>
public static class S3
{
    /// <summary>
    /// Upload SendPdbs zip file to DorteRo "dortero-symbols" S3 bucket
    /// </summary>
    /// <returns> true of file uploaded, otherwise returns false </returns>
    /// <param name="db">DorteRo database name</param>
    /// <param name="app">DorteRo application name</param>
    /// <param name="ver">DorteRo application version</param>
    /// <param name="filepath">local file path to file to upload</param>
    public static bool UploadSymbolZipFile(string db, string app, string ver, string filepath)
    {
        string bucket = "dortero-symbols";
        // The key groups uploads by database and by app-version, e.g. db "prod", app "MyApp", ver
        // "1.2" and file "a.zip" give "prod/MyApp-1.2/a.zip".
        string key = db + "/" + app + "-" + ver + "/" + Path.GetFileName(filepath);
        return UploadFile(bucket, key, filepath);
    }

    /// <summary>
    /// Uploads a local file to S3 bucket using Amazon C# API 
    /// </summary>
    /// <returns>true if upload is successful, otherwise returns false </returns>
    /// <param name="bucket"> S3 bucket name</param>
    /// <param name="key"> S3 key name used to idenitify file when retrieving</param>
    /// <param name="filepath"> path/filename to file to upload </param>
    public static bool UploadFile(string bucket, string key, string filepath)
    {
        try
        {
            // A new client is created and disposed for each upload, and the region is fixed to US
            // East 1.
            using (Amazon.S3.IAmazonS3 s3client = new Amazon.S3.AmazonS3Client(Amazon.RegionEndpoint.USEast1))
            {
                var s3FileInfo = new Amazon.S3.IO.S3FileInfo(s3client, bucket, key);
                // Passing true overwrites any object already stored under the same key.
                s3FileInfo.CopyFromLocal(filepath, true);
            }
        }
        catch (Exception e)
        {
            Log.Message("Can't upload " + filepath + " to s3 bucket " + bucket + ", key " + key + ", message " + e.Message);
            return false;
        }
        return true;
    }
}
