// Stand-in for the server's astokengen token generator, which can't be had here. Written only from
// what the norbenor.tokengen library passes to it and reads back. A token is
// TYPE.PATHS.SEALED: the encryption type, the base64 paths (one a line) and, sealed with AES-GCM
// under a key derived from the conf's encryption_key, the user, direction and expiry; the type and
// paths are bound to the seal, so an edited token, a wrong key or another type fails.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

const int NonceSize = 12;
const int TagSize = 16;
var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--")) { string[] pair = args[i].Substring(2).Split('=', 2); options[pair[0]] = pair[1]; }
    else if (args[i] == "-A") { options["A"] = ""; }
    else { options[args[i].TrimStart('-')] = args[++i]; }
}
string did = "print the version";
string outcome = "done";
try
{
    if (options.ContainsKey("A"))
    {
        Console.WriteLine("astokengen version 3.1.0.65398");
        return 0;
    }
    if (options.TryGetValue("t", out string detailsToken))
    {
        did = "read the details of a token";
        string[] paths = PathsOf(detailsToken);
        if (options.TryGetValue("k", out string detailsKey))
        {
            string[] sealedFields = Open(detailsToken, detailsToken.Split('.')[0], detailsKey);
            Console.WriteLine("User name: " + sealedFields[0]);
            Console.WriteLine("Direction: " + sealedFields[1]);
            Console.WriteLine("Expiration time: " + DateTimeOffset.FromUnixTimeSeconds(long.Parse(sealedFields[2])).LocalDateTime.ToString("yyyy-MM-dd HH:mm"));
        }
        Console.WriteLine("Total files: " + paths.Length);
        foreach (string path in paths) { Console.WriteLine("File: " + path); }
        return 0;
    }

    string user = options["user"];
    string direction = options["mode"] == "recv" ? "Download" : "Upload";
    did = (options.ContainsKey("v") ? "verify" : "generate") + " " + direction.ToLower() + " token for " + user;
    XElement token = XDocument.Load(options.GetValueOrDefault("f", Path.Combine(AppContext.BaseDirectory, "norbenor.conf")))
        .Descendants("user").FirstOrDefault(u => (string)u.Element("name") == user)?.Descendants("token").FirstOrDefault();
    string key = (string)token?.Element("encryption_key");
    if (string.IsNullOrEmpty(key)) { throw new InvalidOperationException("the conf holds no token key for user " + user); }
    string type = (string)token.Element("encryption_type") ?? "AES-128";
    // A download token names the sources of the file pairs, an upload token the destinations.
    string[] pairLines = File.ReadAllLines(options["file-pair-list"]);
    string[] listPaths = pairLines.Where((line, index) => index % 2 == (direction == "Download" ? 0 : 1)).ToArray();

    if (options.TryGetValue("v", out string verifyToken))
    {
        string[] sealedFields = Open(verifyToken, type, key);
        if (sealedFields[0] != user || sealedFields[1] != direction || !PathsOf(verifyToken).SequenceEqual(listPaths)
            || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= long.Parse(sealedFields[2]))
        {
            throw new InvalidOperationException("the token is not valid for this user, direction, paths or time");
        }
        Console.WriteLine("Token is valid");
        return 0;
    }

    long expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ((long?)token.Element("life_seconds") ?? 86400);
    string head = type + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", listPaths)));
    Console.WriteLine(head + "." + Seal(head, type, key, user + "\n" + direction + "\n" + expiry));
    return 0;
}
catch (Exception e)
{
    outcome = "failed: " + e.Message;
    Console.Error.WriteLine("astokengen: " + e.Message);
    return 1;
}
finally
{
    if (options.TryGetValue("L", out string logDirectory))
    {
        File.AppendAllText(Path.Combine(logDirectory, "astokengen.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + did + ": " + outcome + Environment.NewLine);
    }
}

// "AES-128", "AES-192" or "AES-256": that many bits of the SHA-256 of the encryption key.
static byte[] KeyFor(string type, string key)
{
    return SHA256.HashData(Encoding.UTF8.GetBytes(key)).Take(int.Parse(type.Substring(4)) / 8).ToArray();
}

static string[] PathsOf(string token)
{
    return Encoding.UTF8.GetString(Convert.FromBase64String(token.Split('.')[1])).Split('\n');
}

// The sealed part: nonce, ciphertext and tag in base64, with the head (type and paths) authenticated.
static string Seal(string head, string type, string key, string fields)
{
    byte[] plain = Encoding.UTF8.GetBytes(fields);
    byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
    byte[] cipher = new byte[plain.Length];
    byte[] tag = new byte[TagSize];
    using (var aes = new AesGcm(KeyFor(type, key), TagSize))
    {
        aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(head));
    }
    return Convert.ToBase64String(nonce.Concat(cipher).Concat(tag).ToArray());
}

// The user, direction and expiry sealed in the token; throws when the key, type or token is wrong.
static string[] Open(string token, string type, string key)
{
    string[] parts = token.Split('.');
    byte[] sealedBytes = Convert.FromBase64String(parts[2]);
    byte[] plain = new byte[sealedBytes.Length - NonceSize - TagSize];
    using (var aes = new AesGcm(KeyFor(type, key), TagSize))
    {
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length), plain,
            Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
    }
    return Encoding.UTF8.GetString(plain).Split('\n');
}
