// Stands in for the Saml package: SAML 2.0 sign-in request, response check and service-provider metadata.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Saml
{
	public class AuthRequest
	{
		private readonly string _issuer, _assertionConsumerServiceUrl;

		public AuthRequest(string issuer, string assertionConsumerServiceUrl)
		{
			_issuer = issuer;
			_assertionConsumerServiceUrl = assertionConsumerServiceUrl;
		}

		/// <summary>The identity provider's URL with the AuthnRequest, deflated and base64-encoded, in SAMLRequest (HTTP-Redirect binding).</summary>
		public string GetRedirectUrl(string samlEndpoint)
		{
			var sb = new StringBuilder();
			using (var xw = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				xw.WriteStartElement("samlp", "AuthnRequest", "urn:oasis:names:tc:SAML:2.0:protocol");
				xw.WriteAttributeString("ID", "_" + Guid.NewGuid().ToString("N"));
				xw.WriteAttributeString("Version", "2.0");
				xw.WriteAttributeString("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
				xw.WriteAttributeString("ProtocolBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
				xw.WriteAttributeString("AssertionConsumerServiceURL", _assertionConsumerServiceUrl);
				xw.WriteElementString("saml", "Issuer", "urn:oasis:names:tc:SAML:2.0:assertion", _issuer);
				xw.WriteStartElement("samlp", "NameIDPolicy", "urn:oasis:names:tc:SAML:2.0:protocol");
				xw.WriteAttributeString("Format", "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified");
				xw.WriteAttributeString("AllowCreate", "true");
				xw.WriteEndElement();
				xw.WriteEndElement();
			}
			var ms = new MemoryStream();
			using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
				deflate.Write(Encoding.UTF8.GetBytes(sb.ToString()));
			return samlEndpoint + (samlEndpoint.Contains('?') ? "&" : "?") + "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(ms.ToArray()));
		}
	}

	public class Response
	{
		private readonly X509Certificate2 _certificate;
		private readonly XmlDocument _xmlDoc = new XmlDocument { PreserveWhitespace = true };
		private readonly XmlNamespaceManager _ns;

		/// <param name="certificate">the identity provider's certificate, base64 with or without the PEM lines</param>
		/// <param name="response">the base64 SAMLResponse form field</param>
		public Response(string certificate, string response)
		{
			byte[] certBytes;
			try
			{
				certBytes = Convert.FromBase64String(string.Concat((certificate ?? "").Split('\n').Where(l => !l.Contains("-----"))));
			}
			catch (FormatException ex)
			{
				throw new CryptographicException("The certificate is not base64", ex);
			}
			_certificate = X509CertificateLoader.LoadCertificate(certBytes);
			_xmlDoc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(response)));
			_ns = new XmlNamespaceManager(_xmlDoc.NameTable);
			_ns.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
			_ns.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
			_ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
		}

		public string Xml => _xmlDoc.OuterXml;

		private XmlElement Assertion => _xmlDoc.SelectSingleNode("/samlp:Response/saml:Assertion", _ns) as XmlElement;

		/// <summary>The response or its assertion carries a valid signature of the certificate, and now is within the assertion's conditions.</summary>
		public bool IsValid()
		{
			var assertion = Assertion;
			return assertion != null && (IsSignedByCertificate(_xmlDoc.DocumentElement) || IsSignedByCertificate(assertion)) && IsInTimeWindow(assertion);
		}

		// The element's own ds:Signature must reference the element itself, so a signature of some other part does not count.
		private bool IsSignedByCertificate(XmlElement element)
		{
			if (element.SelectSingleNode("ds:Signature", _ns) is not XmlElement sig) return false;
			var signedXml = new SignedXml(element);
			signedXml.LoadXml(sig);
			return signedXml.SignedInfo.References.Count == 1 && ((Reference)signedXml.SignedInfo.References[0]).Uri == "#" + element.GetAttribute("ID")
				&& signedXml.CheckSignature(_certificate, true);
		}

		private bool IsInTimeWindow(XmlElement assertion)
		{
			var conditions = assertion.SelectSingleNode("saml:Conditions", _ns) as XmlElement;
			var now = DateTime.UtcNow;
			DateTime? Attr(string name) => conditions?.HasAttribute(name) == true
				? XmlConvert.ToDateTime(conditions.GetAttribute(name), XmlDateTimeSerializationMode.Utc) : null;
			return !(Attr("NotBefore") > now) && !(Attr("NotOnOrAfter") <= now);
		}

		public string GetNameID() => Assertion?.SelectSingleNode("saml:Subject/saml:NameID", _ns)?.InnerText;

		// The first value of the attribute whose name, or its last part after '/' or '.', is one of names (ignoring case).
		private string GetAttribute(params string[] names) => Assertion?.SelectNodes("saml:AttributeStatement/saml:Attribute", _ns)
			.Cast<XmlElement>()
			.FirstOrDefault(a => names.Contains(a.GetAttribute("Name").Split('/', '.').Last(), StringComparer.OrdinalIgnoreCase))
			?.SelectSingleNode("saml:AttributeValue", _ns)?.InnerText;

		public string GetEmail() => GetAttribute("email", "emailaddress", "mail");
		public string GetFirstName() => GetAttribute("firstname", "first_name", "givenname");
		public string GetLastName() => GetAttribute("lastname", "last_name", "surname", "sn");
		public string GetDepartment() => GetAttribute("department");
		public string GetPhone() => GetAttribute("phone", "telephonenumber", "mobilephone");
		public string GetCompany() => GetAttribute("company", "companyname", "organization");
		public string GetLocation() => GetAttribute("location", "city", "l");
	}

	public static class MetaData
	{
		/// <summary>The service provider's metadata: its entity ID and where the identity provider posts the response.</summary>
		public static string Generate(string entityId, string assertionConsumerServiceUrl)
		{
			const string md = "urn:oasis:names:tc:SAML:2.0:metadata";
			var sb = new StringBuilder();
			using (var xw = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
			{
				xw.WriteStartElement("md", "EntityDescriptor", md);
				xw.WriteAttributeString("entityID", entityId);
				xw.WriteStartElement("md", "SPSSODescriptor", md);
				xw.WriteAttributeString("AuthnRequestsSigned", "false");
				xw.WriteAttributeString("WantAssertionsSigned", "true");
				xw.WriteAttributeString("protocolSupportEnumeration", "urn:oasis:names:tc:SAML:2.0:protocol");
				xw.WriteElementString("md", "NameIDFormat", md, "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified");
				xw.WriteStartElement("md", "AssertionConsumerService", md);
				xw.WriteAttributeString("Binding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
				xw.WriteAttributeString("Location", assertionConsumerServiceUrl);
				xw.WriteAttributeString("index", "1");
				xw.WriteEndElement();
				xw.WriteEndElement();
				xw.WriteEndElement();
			}
			return sb.ToString();
		}
	}
}
