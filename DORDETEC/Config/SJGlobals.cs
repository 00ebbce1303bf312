/*
 * Holds fixed build settings: application name and version, the endpoints of the own web service
 * derived from one base domain, the SS service endpoints, upload size limits, banner and FAQ
 * sources, and a PEM-encoded public key. Most values are const, which C# copies into every
 * referencing assembly at compile time, so changing one needs those assemblies rebuilt. Build is
 * the only static field and can be read or replaced at run time.
 */
namespace DORDETEC.Config
{
    /// <summary>
    /// Upload limits are byte counts. 26214400 is 25 × 1048576, so 25 MiB for the own service, and
    /// 314572800 is 300 × 1048576, so 300 MiB for SS. URLs built with + from WebDomain or
    /// SSWebDomain are joined at compile time, so moving the service to another host means changing
    /// only the base constant. BuyNowURL is a relative path whose {0} slot is filled with
    /// String.Format, so a caller must also prefix a domain.
    /// </summary>
    public class SJGlobals
    {
        // Build type
        public const string BuildType = "com";

        // SJ version
        public const string Version = "3.0";

        // application name
        public const string AppName = "SJ";

        // trusted certificate signer
        public const string TrustSigner = "trust@chat-service.example";

        // web domain
        public const string WebDomain = "http://chat-service.example";

        // url for file upload
        public const string UploadURL = "http://chat-service.example/upload.php";

        // url for file download
        public const string DownloadURL = "http://chat-service.example/download.php";

        // url for version number
        public const string VersionURL = "http://chat-service.example:8080/sjversion.txt";

        // url for user comments
        public const string CommentsURL = WebDomain + "/api/usercomments.php";

        // files URL
        public const string FilesURL = WebDomain + "/files/";

        // delete URL
        public const string DeleteURL = WebDomain + "/delete.php";

        // status check URL
        public const string CheckURL = WebDomain + "/api/check.php";

        // error reporting URL
        public const string ErrorURL = WebDomain + "/api/BugReport.php";

        // URL for buy now page
        public const string BuyNowURL = "/buynow.php?fp={0}";

        // upload field name
        public const string UploadField = "file";

        // SJ max upload file size
        public const long UploadMaxFileSize = 26214400;

        // SS web portal domain
        public const string SSWebDomain = "http://www.sendspace.com";

        // SS api URL
        public const string SSApiURL = "http://api.sendspace.com/rest/";

        // SS files URL
        public const string SSFilesURL = SSWebDomain + "/file/";

        // SS delete URL
        public const string SSDeleteURL = SSWebDomain + "/delete/";

        // SS max upload file size
        public const long SSUploadMaxFileSize = 314572800;

        // SS api version
        public const string SSApiVersion = "1.0";

        // SS api key
        public const string SSApiKey = "YOUR_SENDSPACE_API_KEY";

        //
        // Banner update source
        //
        public const string BannerSource = WebDomain + "/api/getbanner.php";

        //
        // Banner rotate timer
        // in seconds
        //
        public const int BannerTimer = 120;

        //
        // FAQ URL
        //
        public const string FAQURL = WebDomain + "/forum/index.php";

        //
        // Revision/Build number
        //
        public static string Build = "13052100";

        //
        // Service payment public key
        //
        public const string SJMasterPubKey =
            "-----BEGIN PUBLIC KEY-----\n"
          + "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAxniBsKnnT8jTgJNgODfc\n"
          + "138SyLjlJcb/C9L+DqfzA2n1m1p5vK+Ce2Zcesy1vsexWEfwsLB6VrYJb84n80L3\n"
          + "f8snFTaJwJdfjYdzqCcE/5mKJj6dRotfUvO0bwoDBpuUCHmrpXZHvXDtFAL3Z+Os\n"
          + "T7O0nyipGXNkilLdMDyJZA8ZrpJJc1AZWtuAtQ3lWlSRamKuY4oi1CjdBeOSC07A\n"
          + "uFZ8uEQCSFpAv05TElK0eAJmgEoxPmOYjqeedF3G4gOAms/cFgneCADWLNOt4Xr2\n"
          + "gzuYWA2iX9Rv2ynkpkKjtSwaiIuOjCA3L9oG1dlJdULlzT6UHywl/JjxpigrhwH4\n"
          + "QPTSF5bLYDuVIqrgTMIGX6CfTiTVq8iWujlrV8oAQPKlfqeZVlSTybAP0Arc8Nh9\n"
          + "lO0UPS+ICYWDqYnn2Bm3F74TpntZVQZPPWZEucVC8Dw4iCnuSuutnIZET5K2N0o0\n"
          + "82YnNw1/bgvw4U2m7icJYgtfDXOKbI6iJUQACHAmqcgCwGbT+lH5E1f8kIhw+w/k\n"
          + "LVr9ZvF7yJt9yZ0CiOXzX7EpidAv7CBzO1ziD8Ce1Ee9RH/uBW03mDOPrzxaeQaC\n"
          + "8EDWDsDlJllldk+hRBY0qbZAZuAZqX6FZjTuzfWoSvOiFq4xi5LBuJgvVhW+bvAc\n"
          + "0FeEUenvnUUXEZaKit4y9YsCAwEAAQ==\n"
          + "-----END PUBLIC KEY-----\n";
    }
}
