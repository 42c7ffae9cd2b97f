/*
 * Keeps the known version of each product, keyed by product name. Versions are loaded from
 * versions.json beside the executable. When that file is absent, they are built from the server's
 * product list plus local version files and then saved. After either path, an existing launcher
 * entry is overwritten in memory with the running assembly's version.
 */
using Newtonsoft.Json;
using static Ralmeto.Updater;

namespace Ralmeto
{
    internal class VersionDefs
    {
        public Dictionary<string, AppVersion> appVersions = new Dictionary<string, AppVersion>();
        private string versionsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versions.json");
        public async Task LoadVersions()
        {
            if (File.Exists(versionsPath))
            {
                string jsonData = File.ReadAllText(versionsPath);
                // If the file deserializes to null, for example when it contains only null, the
                // existing dictionary is kept as it was.
                var LocAppVersions = JsonConvert.DeserializeObject<Dictionary<string, AppVersion>>(jsonData);
                if (LocAppVersions != null)
                {
                    appVersions = LocAppVersions;
                }
            }
            else //only first start
            {
                // This branch runs only when versions.json does not exist. Once a file has been
                // saved, later starts never consult the server here.
                var available = await ProductFetcher.getAvailableProducts();
                if (available != null)
                {
                    foreach (var product in available)
                    {
                        string versionString = getDefaultVersion(product);
                        // Assigning through the indexer means a duplicate product name keeps the
                        // last entry. The product_name must be non-null to be used as a key.
                        appVersions[product.product_name] = new AppVersion
                        {
                            product_name = product.product_name,
                            version_string = versionString
                        };
                    }
                    // An empty product list writes no file, so the next start fetches from the
                    // server again.
                    if (available.Length > 0)
                    {
                        SaveVersions();
                    }
                }
            }
            // The launcher's version always comes from the running assembly, whatever the file
            // says. This refresh is not saved back by LoadVersions.
            if (appVersions.ContainsKey("launcher"))
            {
                appVersions["launcher"].version_string = new Updater().getAppVersion().ToString();
            }
            System.Diagnostics.Debug.WriteLine("versions: " + string.Join(", ", appVersions.Select(kvp => kvp.Key + ": " + kvp.Value.version_string)));
        }

        /// <summary>
        /// Returns "0.0.0" unless the launcher's assembly version applies or a matching version
        /// file is found in the configured path. That file's text is returned as read, without
        /// trimming.
        /// </summary>
        public static string getDefaultVersion(AvailableProducts product)
        {
            string current_version = "0.0.0";
            if (product.product_name == "launcher")
            {
                current_version = new Updater().getAppVersion().ToString();
            }
            else
            {
                string? omsiPath = RalmeTo.UpdateForm.LoadOmsiPathFromConfig();
                if (omsiPath != null)
                {
                    string omsiVersionsFilename;
                    // Two product names map to fixed file names. Any other name gets the suffix
                    // appended, for example "foo" becomes "foo_version.txt".
                    if (product.product_name == "valnerel")
                    {
                        // Use specific filename for Valnerel
                        omsiVersionsFilename = "Pražská severojižní valnerel_version.txt";
                    }
                    else if (product.product_name == "urban")
                    {
                        // Use specific filename for Urban
                        omsiVersionsFilename = "Iveco Urbanway 18 Mild Hybrid_version.txt";
                    }
                    else
                    {
                        // Default naming for all other products
                        omsiVersionsFilename = product.product_name + "_version.txt";
                    }

                    string omsi_version_const_path = Path.Combine(omsiPath, omsiVersionsFilename);
                    if (File.Exists(omsi_version_const_path))
                    {
                        current_version = File.ReadAllText(omsi_version_const_path);
                    }
                }
            }
            return current_version;
        }

        /// <summary>
        /// Rewrites the whole file with indented JSON of the current dictionary.
        /// </summary>
        public void SaveVersions()
        {
            string jsonData = JsonConvert.SerializeObject(appVersions, Formatting.Indented);
            File.WriteAllText(versionsPath, jsonData);
        }
    }

}
