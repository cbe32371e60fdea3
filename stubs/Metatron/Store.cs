// Part of the document-service stand-in (see Program.cs): the service's data, loaded from
// seed.json and kept in memory while it runs, and the device keys and request signatures.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Metatron;

public record Device(string Id, string UserId, string ClientUid, byte[] Secret);

public class Store
{
    private static readonly BigInteger P = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", NumberStyles.HexNumber);
    private static readonly BigInteger B = BigInteger.Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", NumberStyles.HexNumber);

    public JsonObject Customer { get; }
    public JsonObject Toggles { get; }
    public List<JsonObject> Users { get; }
    public Dictionary<string, JsonObject> Documents { get; } = new();
    public Dictionary<string, JsonObject> Versions { get; } = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public Dictionary<long, JsonObject> Activities { get; } = new();
    public Dictionary<string, string> Tokens { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new();

    public Store(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        Customer = seed["customer"]!.AsObject();
        Toggles = seed["toggles"]!.AsObject();
        Users = seed["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        foreach (var document in seed["documents"]!.AsArray().Select(d => d!.AsObject()))
        {
            var content = (string)document["content"]!;
            document.Remove("content");
            document["customer_id"] = (string?)Customer["id"];
            document["created_on"] = DateTime.UtcNow.ToString("o");
            document["last_saved_on"] = DateTime.UtcNow.ToString("o");
            Documents[(string)document["id"]!] = document;
            var versionId = (string)document["version_id"]!;
            Versions[versionId] = new JsonObject { ["id"] = versionId, ["document_id"] = (string)document["id"]! };
            Files[versionId] = (string?)document["document_type"] == "Letter" ? WordFile(content) : Encoding.UTF8.GetBytes(content);
        }

        // Check-outs already asked for on the web, so that a zenmerex: link to the document works.
        foreach (var activity in seed["activities"]!.AsArray().Select(a => a!.AsObject()))
        {
            var id = Activities.Count + 1L;
            activity["id"] = id;
            activity["checked_out_date"] = DateTime.UtcNow.ToString("o");
            Activities[id] = activity;
        }
    }

    /// <summary>
    /// A Word file holding the text, so that a seeded letter opens in Word.
    /// </summary>
    private static byte[] WordFile(string text)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        }

        return stream.ToArray();
    }

    public string IssueToken(string userId)
    {
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = userId;
        return token;
    }

    public JsonObject? UserByEmail(string? email) =>
        Users.FirstOrDefault(u => string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The user that a sign-in token names: one this service issued, or (for Microsoft sign-in,
    /// which can't be had here) a JWT whose payload names a seed user's email, its signature
    /// unchecked.
    /// </summary>
    public string? UserOfToken(string? token, string? authType)
    {
        if (token == null)
            return null;
        if (Tokens.TryGetValue(token, out var userId))
            return userId;
        var parts = token.Split('.');
        if (authType != "msft" || parts.Length != 3)
            return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JsonNode.Parse(Convert.FromBase64String(payload))!.AsObject();
            return claims.Select(c => UserByEmail(c.Value?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)c.Value : null))
                .FirstOrDefault(u => u != null)?["id"]?.GetValue<string>();
        }
        catch (FormatException)
        {
            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Registers a device from its compressed P-256 public key (hex): a new key pair of the
    /// service's, the ECDH secret kept as the device's EncryptionService keeps it (the agreement
    /// as a signed big-endian integer, its last 32 bytes), and the service's compressed public key
    /// in hex.
    /// </summary>
    public (Device Device, string Pky) Register(string publicKeyHex, string userId, string clientUid)
    {
        var point = Convert.FromHexString(publicKeyHex);
        if (point.Length != 33 || point[0] is not (2 or 3))
            throw new FormatException("Expected a compressed P-256 point");
        var x = new BigInteger(point.AsSpan(1), isUnsigned: true, isBigEndian: true);
        var y = BigInteger.ModPow(((BigInteger.ModPow(x, 3, P) - 3 * x + B) % P + P) % P, (P + 1) / 4, P);
        if ((int)(y % 2) != point[0] - 2)
            y = P - y;
        using var devicePublic = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..], Y = Fixed32(y) }
        });
        using var service = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var raw = service.DeriveRawSecretAgreement(devicePublic.PublicKey);
        var signed = new BigInteger(raw, isUnsigned: true, isBigEndian: true).ToByteArray(isUnsigned: false, isBigEndian: true);
        var device = new Device(Guid.NewGuid().ToString(), userId, clientUid, signed.Length > 32 ? signed[^32..] : signed);
        Devices[device.Id] = device;
        var q = service.ExportParameters(false).Q;
        return (device, Convert.ToHexString([(byte)(2 + (q.Y![^1] & 1)), .. q.X!]).ToLowerInvariant());
    }

    private static byte[] Fixed32(BigInteger value)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        return [.. new byte[32 - bytes.Length], .. bytes];
    }

    /// <summary>
    /// The device that signed a request: its signature header is Base64 of JSON holding
    /// signedTime, salt and hmac, the HMAC-SHA256 with the device's secret over the salt,
    /// signedTime (8 bytes, little-endian), the request path and the body in ASCII, signed within
    /// the last 5 minutes.
    /// </summary>
    public Device? Verify(string? deviceId, string? signature, string path, string body)
    {
        if (deviceId == null || signature == null || !Devices.TryGetValue(deviceId, out var device))
            return null;
        try
        {
            var challenge = JsonNode.Parse(Convert.FromBase64String(signature))!;
            var signedTime = (long)challenge["signedTime"]!;
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - signedTime) > 300)
                return null;
            var time = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(time, signedTime);
            byte[] data = [.. Convert.FromHexString((string)challenge["salt"]!), .. time, .. Encoding.UTF8.GetBytes(path), .. Encoding.ASCII.GetBytes(body)];
            var expected = HMACSHA256.HashData(device.Secret, data);
            return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString((string)challenge["hmac"]!)) ? device : null;
        }
        catch (Exception)
        {
            // A header that isn't a signature signs nothing.
            return null;
        }
    }

    /// <summary>
    /// A user as the service sends it, with its customer; the password only when asked for.
    /// </summary>
    public JsonObject UserView(JsonObject user, bool includeSecrets)
    {
        var view = user.DeepClone().AsObject();
        if (!includeSecrets)
            view.Remove("password");
        view["customer"] = Customer.DeepClone();
        return view;
    }

    /// <summary>
    /// A document as the service sends it, checked out while one of its activities is open.
    /// </summary>
    public JsonObject DocumentView(JsonObject document)
    {
        var view = document.DeepClone().AsObject();
        var open = Activities.Values.LastOrDefault(a =>
            (string?)a["document_id"] == (string?)document["id"] && a["checked_in_date"] == null);
        view["checked_out_state"] = open == null
            ? new JsonObject { ["id"] = (string?)document["id"], ["is_checked_out"] = false }
            : new JsonObject
            {
                ["id"] = (string?)document["id"],
                ["activity_id"] = (long)open["id"]!,
                ["activity_type"] = (string?)open["activity_type"],
                ["checked_out_user"] = open["user_id"]?.DeepClone(),
                ["is_checked_out"] = true,
                ["last_checked_out"] = (string?)open["checked_out_date"]
            };
        return view;
    }
}
