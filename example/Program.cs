/*
 * Prints, for the app id and version given as arguments, the outcome of registering that version
 * for a user and PC, of a short and a detailed latest-version check, and of downloading the newest
 * file.
 */
using System;
using CaldeBex.lib;

namespace CaldeBex.example
{
    // Usage: appId version userId PCName filePath fileName
    class Program
    {
        static void Main(string[] args)
        {
            int appId = int.Parse(args[0]);
            string version = args[1];

            Console.WriteLine("SetCurrentVersion: " + Versioning.SetCurrentVersion(appId, args[2], args[3], version));

            var min = Versioning.UsingLatestVersion(appId, version);
            Console.WriteLine("UsingLatestVersion: AppId " + min.AppId + ", UsingLatest " + min.UsingLatest);

            var latest = Versioning.UsingLatestVersion(appId, version, 1);
            Console.WriteLine("UsingLatestVersion with details: AppId " + latest.AppId + ", UsingLatest " + latest.UsingLatest
                + ", Mandatory " + latest.Mandatory + ", DateReleased " + latest.DateReleased.ToString("yyyy-MM-dd")
                + ", AppName " + latest.AppName + ", Notes " + latest.Notes);

            // The printed path is args[4] and args[5] joined with nothing between, so the folder
            // should end with a separator.
            Console.WriteLine("DownloadNewVersionFile: " + Versioning.DownloadNewVersionFile(appId, args[4], args[5]) + ", " + args[4] + args[5]);
        }
    }
}
