/*
 * Builds a SAML response signed with a new RSA key and a self-signed certificate for that key,
 * then posts it to /Saml/Consume to show that only an untouched response signs the user in. During
 * the test, SAML is switched on for instance 0 with the certificate's PEM. It is switched off
 * again in finally.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using HelpDesk.BusinessLayer;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace HelpDesk.Tests
{
	/// <summary>
	/// SAML sign-in through the real Startup and SamlController, against the database stand-in (seeded user "admin").
	/// </summary>
	public class SamlSignInTests : IClassFixture<WebApplicationFactory<Program>>
	{
		private readonly WebApplicationFactory<Program> _factory;

		public SamlSignInTests(WebApplicationFactory<Program> factory) => _factory = factory;

		//a response from the identity provider whose assertion it signs with its key
		private static string SignedResponse(RSA key, string nameId)
		{
			// The assertion is valid from one minute ago until five minutes ahead, written in UTC
			// with a Z suffix.
			string notBefore = DateTime.UtcNow.AddMinutes(-1).ToString("s") + "Z", notOnOrAfter = DateTime.UtcNow.AddMinutes(5).ToString("s") + "Z";
			// PreserveWhitespace keeps the text exactly as it was signed.
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml("<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"r1\"><saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"a1\">" +
				$"<saml:Subject><saml:NameID>{nameId}</saml:NameID></saml:Subject><saml:Conditions NotBefore=\"{notBefore}\" NotOnOrAfter=\"{notOnOrAfter}\"/></saml:Assertion></samlp:Response>");
			var assertion = (XmlElement)doc.DocumentElement.FirstChild;
			var signed = new SignedXml(assertion) { SigningKey = key };
			// The reference points at ID a1, the assertion. The enveloped transform leaves the
			// Signature element out of the digest, and exclusive canonicalization is used for both
			// the reference and SignedInfo.
			var reference = new Reference("#a1");
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signed.AddReference(reference);
			signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signed.ComputeSignature();
			// The Signature goes inside the assertion, right after Subject, its first child.
			assertion.InsertAfter(doc.ImportNode(signed.GetXml(), true), assertion.FirstChild);
			return doc.OuterXml;
		}

		/// <summary>
		/// The XML is sent as Base64 of its UTF-8 bytes in the SAMLResponse field, the way the
		/// HTTP-POST binding sends it.
		/// </summary>
		private static FormUrlEncodedContent Form(string xml) =>
			new(new Dictionary<string, string> { ["SAMLResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) });

		[Fact]
		public async Task SignedResponseSignsInAndTamperedOneIsRefused()
		{
			var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
			using var key = RSA.Create(2048);
			var cert = new CertificateRequest("CN=idp", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
			var settings = Settings.Get(0);
			settings.EnableSaml = true;
			settings.SamlCertificate = cert.ExportCertificatePem();
			try
			{
				var xml = SignedResponse(key, "admin");
				// Changing the NameID after signing breaks the digest, so the response is refused
				// and the client stays signed out.
				var tampered = await client.PostAsync("/Saml/Consume", Form(xml.Replace(">admin<", ">someone<")));
				Assert.Contains("SAML Response is not valid", await tampered.Content.ReadAsStringAsync());
				Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Tickets")).StatusCode);

				// The untouched response answers with a redirect and leaves a session cookie in
				// the client, so /Tickets then answers 200.
				Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/Saml/Consume", Form(xml))).StatusCode);
				Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Tickets")).StatusCode);
			}
			finally
			{
				settings.EnableSaml = false;
				settings.SamlCertificate = null;
			}
		}
	}
}
