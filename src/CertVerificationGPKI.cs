/*
 * An ACertVerification subclass. Its verify passes the certificate to setChkCert and setGCaCert
 * and returns the result of the parameterless verify, after composing an LDAP path to a CRL entry
 * from a fixed host, port 389 and DN parts.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
	class CertVerificationGPKI : ACertVerification
	{
		public CertVerificationGPKI()
		{
		}

		public override bool verify(X509Certificate2 checkCert){
			setChkCert(checkCert);
			////////////////////////////////////アクセス先///////////////////////////////////
			string base_domain = "dir.gpki.go.jp";
			string base_ldap_port = "389";
			string base_bind_attr_cn = "o=Japanese Government,c=JP";
			string base_attr = "CN=crl,OU=PELDAVIK Root CA,OU=Defense Agency";
			string ldapDomain = "LDAP://" + base_domain + ":" + base_ldap_port;
			string crlFullPath = base_attr + "," + base_bind_attr_cn;
			string ldapPath = ldapDomain + "/"+ crlFullPath;
			///////////////////////////////////////////////////////////////////////////////
			setGCaCert(checkCert);
			return verify();
		}

		/// <summary>
		/// Returns true for any path and attribute.
		/// </summary>
		public bool gpkiLdap(string ldapPath, string attr){
			return true;
		}

	}
}
