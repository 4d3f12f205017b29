// Stands in for the signing keys of Entra ID: signs the JWTs the stand-in issues (RS256, a key made at start)
// and checks the bearer tokens sent to every endpoint that needs one.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static partial class Cloud
{
    static readonly RSA SigningKey = RSA.Create(2048);
    static readonly string KeyId = Base64Url.EncodeToString(SHA256.HashData(SigningKey.ExportParameters(false).Modulus))[..22];

    // The public key as a JSON Web Key set, for the discovery keys endpoint.
    static JsonObject Jwks()
    {
        var key = SigningKey.ExportParameters(false);
        return new JsonObject { ["keys"] = new JsonArray(new JsonObject { ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = KeyId,
            ["n"] = Base64Url.EncodeToString(key.Modulus), ["e"] = Base64Url.EncodeToString(key.Exponent) }) };
    }

    public static string Sign(JsonObject claims)
    {
        var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId };
        var signed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return signed + "." + Base64Url.EncodeToString(SigningKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    // True when the request carries "Authorization: Bearer <jwt>" signed by this stand-in and not expired; claims are its payload.
    public static bool TryReadToken(HttpRequest request, out JsonObject claims)
    {
        claims = null;
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = header[7..].Trim().Split('.');
        try
        {
            if (parts.Length != 3 || !SigningKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])).AsObject();
            return (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception) { claims = null; return false; } // not a JWT of ours
    }
}
