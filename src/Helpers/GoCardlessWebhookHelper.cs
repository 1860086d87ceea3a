using System;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

public static class GoCardlessWebhookHelper
{
    public static string ComputeSignature(string secret, byte[] body)
    {
        //A missing secret is not a valid HMAC key; fail explicitly rather than inside
        //UTF8.GetBytes.
        if (secret == null)
            throw new ArgumentNullException(nameof(secret));

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(body ?? [])).ToLowerInvariant();
    }

    public static bool IsValidSignature(string secret, byte[] body, string signatureHeader)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(signatureHeader))
            return false;

        // FixedTimeEquals returns false for differing lengths instead of throwing, so a
        // malformed header cannot crash the caller with an exception.
        var expected = Encoding.ASCII.GetBytes(ComputeSignature(secret, body));
        var actual = Encoding.ASCII.GetBytes(signatureHeader.Trim().ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }
}
