// Stand-in for the distribution server's publishing: lists every file under FOLDER in a schema-1
// manifest.json and signs its bytes with signing-key.xml into manifest.json.sig. Serve FOLDER with
// python3 -m http.server PORT --bind 127.0.0.1 --directory FOLDER.
// Usage: dotnet run stubs/publish.cs -- FOLDER RELEASE CONNECT [MINIMUM_UPDATER_VERSION]
#:property PublishAot=false
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var folder = Path.GetFullPath(args[0]);
var manifestPath = Path.Combine(folder, "manifest.json");
var signaturePath = manifestPath + ".sig";
var files = new JsonArray();

foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    if (path == manifestPath || path == signaturePath)
        continue;

    var relativePath = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
    files.Add(new JsonObject
    {
        ["relativePath"] = relativePath,
        ["downloadPath"] = relativePath,
        ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
        ["size"] = new FileInfo(path).Length
    });
}

var manifest = new JsonObject
{
    ["schemaVersion"] = 1,
    ["releaseVersion"] = long.Parse(args[1]),
    ["channel"] = "stable",
    ["minimumUpdaterVersion"] = args.Length > 3 ? args[3] : "1.0.0",
    ["generatedAtUtc"] = DateTimeOffset.UtcNow,
    ["connect"] = args[2],
    ["files"] = files
};
var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });

using var rsa = RSA.Create();
rsa.FromXmlString(XElement.Load(Path.Combine((string)AppContext.GetData("EntryPointFileDirectoryPath")!, "signing-key.xml")).ToString());
File.WriteAllBytes(manifestPath, manifestBytes);
File.WriteAllText(signaturePath, Convert.ToBase64String(rsa.SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
Console.WriteLine($"{files.Count} Datei(en) in {manifestPath} veröffentlicht und signiert.");
