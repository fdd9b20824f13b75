using System.Security.Cryptography.X509Certificates;

namespace QuavoNor {
	/// <summary>
	/// Interface for certificate verification enables use of
	/// the validating algorithm from elsewhere
	/// </summary>
	internal interface ICertVerification

	{
		/// <summary>
		/// Returns true when checkCert passes the implementer's checks.
		/// </summary>
		bool verify(X509Certificate2 checkCert);


	}
}
