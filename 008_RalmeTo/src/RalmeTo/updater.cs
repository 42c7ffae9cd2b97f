/*
 * Holds a single signed URL string as a data holder.
 */
using System;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using RestSharp;

namespace Ralmeto
{
    internal partial class Updater
    {
        public Version getAppVersion()
        {
            // GetName().Version may be null, so 0.0.0 is the fallback; its Revision is -1, so it
            // sorts below 0.0.0.0.
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        }

        public class ProductVersion
        {
            public string product_name { get; set; } = string.Empty;
            public string version_string { get; set; } = string.Empty;
            public int id { get; set; }
            public string uploadthing_file_id { get; set; } = string.Empty;
            public bool is_public { get; set; }
            public string product_show_name { get; set; } = string.Empty;
            /// <summary>
            /// Nullable, so an unknown size stays null rather than reading as 0 bytes.
            /// </summary>
            public long? size_bytes { get; set; }
            public string sha256 { get; set; } = string.Empty;
        }

        public class AvailableProducts
        {
            public string product_name { get; set; } = string.Empty;
            public string product_show_name { get; set; } = string.Empty;

            public override string ToString()
            {
                // The text form is the display name, not the internal product_name.
                return product_show_name;
            }
        }

        public class AppVersion
        {
            public string product_name { get; set; } = string.Empty;
            public string version_string { get; set; } = string.Empty;
        }
    }
}
