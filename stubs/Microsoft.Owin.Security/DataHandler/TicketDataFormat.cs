// Replaces Microsoft.Owin.Security.ISecureDataFormat<T> / TicketDataFormat and the ticket
// serializer (Microsoft.Owin.Security package, not served): a ticket becomes bytes, the data
// protector encrypts and signs them, and the result travels as base64url text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        /// <summary>Null when the text is not a valid protected value (tampered, other key, garbage).</summary>
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const int FormatVersion = 1;
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        public string Protect(AuthenticationTicket data)
        {
            return Base64UrlEncode(_protector.Protect(Serialize(data)));
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                if (string.IsNullOrEmpty(protectedText))
                {
                    return null;
                }
                byte[] data = _protector.Unprotect(Base64UrlDecode(protectedText));
                return data == null ? null : Deserialize(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike Katana's TicketSerializer, which gzips its bytes, shortens default claim types
        /// and issuers, and also keeps the identity's actor and bootstrap context, every field here
        /// is written in full and uncompressed, so neither format reads tokens made by the other.
        /// </summary>
        public static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                ClaimsIdentity identity = ticket.Identity;
                writer.Write(FormatVersion);
                WriteText(writer, identity.AuthenticationType);
                WriteText(writer, identity.NameClaimType);
                WriteText(writer, identity.RoleClaimType);
                var claims = identity.Claims.ToList();
                writer.Write(claims.Count);
                foreach (Claim claim in claims)
                {
                    WriteText(writer, claim.Type);
                    WriteText(writer, claim.Value);
                    WriteText(writer, claim.ValueType);
                    WriteText(writer, claim.Issuer);
                    WriteText(writer, claim.OriginalIssuer);
                }
                writer.Write(ticket.Properties.Dictionary.Count);
                foreach (var pair in ticket.Properties.Dictionary)
                {
                    WriteText(writer, pair.Key);
                    WriteText(writer, pair.Value);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadInt32() != FormatVersion)
                {
                    return null;
                }
                string authenticationType = ReadText(reader);
                string nameClaimType = ReadText(reader);
                string roleClaimType = ReadText(reader);
                int claimCount = reader.ReadInt32();
                var claims = new List<Claim>(claimCount);
                for (int i = 0; i < claimCount; i++)
                {
                    string type = ReadText(reader);
                    string value = ReadText(reader);
                    string valueType = ReadText(reader);
                    string issuer = ReadText(reader);
                    string originalIssuer = ReadText(reader);
                    claims.Add(new Claim(type, value, valueType, issuer, originalIssuer));
                }
                var identity = new ClaimsIdentity(claims, authenticationType, nameClaimType, roleClaimType);
                int propertyCount = reader.ReadInt32();
                var properties = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < propertyCount; i++)
                {
                    string key = ReadText(reader);
                    properties[key] = ReadText(reader);
                }
                return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
            }
        }

        private static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null)
            {
                writer.Write(text);
            }
        }

        private static string ReadText(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}
