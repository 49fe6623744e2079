// Stand-in for the LocalizatorRUS update server (addon-updates.example) and the project site (localization-project.example):
// HTTPS on port 443 for both names, with a self-signed certificate made on the first start (stand-in.crt is its PEM).
// The manifest and package.zip are built from package/ at start; news.json and its cover come from wwwroot/.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
var root = builder.Environment.ContentRootPath;
var pfx = Path.Combine(root, "stand-in.pfx");
X509Certificate2 certificate;
if (File.Exists(pfx)) certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
else
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=LocalizatorRUS stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("addon-updates.example");
    names.AddDnsName("localization-project.example");
    request.CertificateExtensions.Add(names.Build());
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
    File.WriteAllText(Path.Combine(root, "stand-in.crt"), created.ExportCertificatePem());
    certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate)));

var package = Path.Combine(root, "package");
var version = File.ReadLines(Path.Combine(package, "LocalizatorRUS.txt"))
    .First(x => x.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase)).Split(':', 2)[1].Trim();
var zip = new MemoryStream();
using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
    foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        archive.CreateEntryFromFile(file, "LocalizatorRUS/" + Path.GetRelativePath(package, file).Replace('\\', '/'));
var bytes = zip.ToArray();
var manifest = new
{
    version, packageUrl = "https://addon-updates.example/updates/localizatorrus/package.zip",
    sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.LongLength,
    notes = (string?)null, publishedAt = DateTimeOffset.UtcNow, remove = Array.Empty<string>()
};

var app = builder.Build();
app.UseStaticFiles();
app.MapGet("/updates/localizatorrus/current.json", () => manifest);
app.MapGet("/updates/localizatorrus/package.zip", () => Results.File(bytes, "application/zip"));
app.Logger.LogInformation("Версия пакета {Version}, {Size} байт, SHA-256 {Sha256}", version, bytes.Length, manifest.sha256);
app.Run();
