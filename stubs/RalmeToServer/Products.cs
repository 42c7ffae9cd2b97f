// Stand-in for the launcher's product and update service and its file store, which cannot be had
// here. The catalog is products.json beside the program; each version's archive is a zip made on
// start holding "<product_show_name>_version.txt" with the version, and getVersion reports its
// size and SHA-256. A public version's file is served to anyone at /f/<file id>; a private one only
// through a signed URL, which GenerateSignedUrl/<version id> gives an account only after the
// caller's own code granted it the product with GrantProduct.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace RalmeToServer;

public sealed partial class LauncherServer
{
    private readonly List<ProductVersionFile> productVersions = new();
    private readonly ConcurrentDictionary<(string User, string Product), bool> grantedProducts = new();
    private readonly byte[] signingKey = new byte[32];

    public void GrantProduct(string username, string productName) => grantedProducts[(username, productName)] = true;

    private void MapProducts()
    {
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(signingKey);
        var catalog = JsonConvert.DeserializeObject<List<CatalogProduct>>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(LauncherServer).Assembly.Location)!, "products.json")))!;
        foreach (var product in catalog)
        {
            foreach (var version in product.versions)
            {
                var archive = new MemoryStream();
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry(product.product_show_name + "_version.txt").Open()))
                    writer.Write(version.version_string);
                productVersions.Add(new ProductVersionFile(productVersions.Count + 1, product, version, archive.ToArray()));
            }
        }

        Map("/api/availableProducts/", exchange => exchange.RespondAsync(200,
            catalog.Select(product => new { product.product_name, product.product_show_name })));
        Map("/api/getVersion/", exchange => exchange.RespondAsync(200, productVersions
            .Where(file => file.Product.product_name == exchange.Path.Substring("/api/getVersion/".Length).TrimEnd('/'))
            .Select(file => new
            {
                id = file.Id,
                file.Product.product_name,
                file.Version.version_string,
                uploadthing_file_id = file.FileId,
                file.Version.is_public,
                file.Product.product_show_name,
                size_bytes = file.Content.Length,
                sha256 = file.Sha256
            })));
        Map("/api/GenerateSignedUrl/", GenerateSignedUrlAsync);
        Map("/f/", DownloadAsync);
    }

    private Task GenerateSignedUrlAsync(ServerExchange exchange)
    {
        var user = UserOfToken(TokenOf(exchange));
        if (user is null)
            return exchange.RespondAsync(401, new { detail = "Neplatný token." });
        var id = exchange.Path.Substring("/api/GenerateSignedUrl/".Length).TrimEnd('/');
        var file = productVersions.FirstOrDefault(candidate => candidate.Id.ToString() == id);
        if (file is null)
            return exchange.RespondAsync(404, new { detail = "Verze neexistuje." });
        if (!file.Version.is_public && !grantedProducts.ContainsKey((user, file.Product.product_name)))
            return exchange.RespondAsync(403, new { detail = "K této verzi nemáte práva." });
        return exchange.RespondAsync(200, new { signedUrl = new Uri(BaseAddress, $"f/{file.FileId}?signature={Sign(file.FileId)}").AbsoluteUri });
    }

    private Task DownloadAsync(ServerExchange exchange)
    {
        var fileId = exchange.Path.Substring("/f/".Length);
        var file = productVersions.FirstOrDefault(candidate => candidate.FileId == fileId);
        if (file is null)
            return exchange.RespondAsync(404, new { detail = "Soubor neexistuje." });
        if (!file.Version.is_public && !(exchange.Query.TryGetValue("signature", out var signature) && signature == Sign(fileId)))
            return exchange.RespondAsync(403, new { detail = "Neplatný podpis." });
        return exchange.RespondAsync(200, file.Content, "application/zip");
    }

    private string Sign(string fileId)
    {
        using var hmac = new HMACSHA256(signingKey);
        return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(fileId)).Select(value => value.ToString("x2")));
    }

    private sealed class CatalogProduct
    {
        public string product_name { get; set; } = string.Empty;
        public string product_show_name { get; set; } = string.Empty;
        public List<CatalogVersion> versions { get; set; } = new();
    }

    private sealed class CatalogVersion
    {
        public string version_string { get; set; } = string.Empty;
        public bool is_public { get; set; }
    }

    private sealed class ProductVersionFile(int id, CatalogProduct product, CatalogVersion version, byte[] content)
    {
        public int Id { get; } = id;
        public CatalogProduct Product { get; } = product;
        public CatalogVersion Version { get; } = version;
        public byte[] Content { get; } = content;
        public string FileId { get; } = $"{product.product_name}-{version.version_string}";
        public string Sha256 { get; } = string.Concat(SHA256.Create().ComputeHash(content).Select(value => value.ToString("x2")));
    }
}
