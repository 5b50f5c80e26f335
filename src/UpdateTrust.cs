/*
 * Holds the product's RSA public key as a constant string in the XML form that RSA.FromXmlString
 * reads, with only Modulus and Exponent elements. No private parameters are present, so this key
 * can check signatures but cannot create them.
 */
namespace GarnoRa {
    // Product-owned update verification key.
    internal static class UpdateTrust {
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>qQp2lrYlrAuM592Z7f+tPXu0HMgnj6U91DLNznLBvN+bsitFTcFb7fJeot/F1emJQQ/C8W+3+lxuBP2xdp+YSrn6A+BUTzpa+JRjLP2FBtdGs1/tjWUKu+phdAITnIlkB8NtU5MtUIfRqTrWXRfValeKY3C71clEMkV76Ke8OoF4shruUSAeMqFyjhfgaIlh4CYFJUYHLYBAFt70K4bed0kCccZUa9ccDB/PGhT4GBgv3sx5uPvjDH/2s2Luje3FmH3i1qQrpN6j/mzSqis808Pp+ywc0xHjx6c5YmLsBMmi7JCDcvXQXxh4CNpOupLl5PieDs1GpIIe+e+QbzO9RRY9sV4k+hk7x7chtcBgxcl8KdXZ7r5QhYGUcC+ii4Q5/xofEsOlrfeEdA6L8EU534w+EZS2bC00daN239hUWA5MTFcuEvLaaApivUoc8cFJ5LjOctp8NMjn/PmT5CUduPvH7RzMfq7I4jby9zEMbjA0iUSOU1hDozBcuAYc62fu9yvyZVX4U3omJfIyvp/PRztmS2TpXHMg/AQKWuYL9prl0D2lZhfQL82FReXzd9/HhBFlzRRjV3Xpqzqouvn4kNt9S/47hmpyEBxk4xG8lIALfuh/EjDjkhaLuVgXaSBgTwnsPHw9xaJrpb42zFc9Kymngh4iFpVIsre9ZrN8SOc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; // Release-manifest verifier.
    }
}
