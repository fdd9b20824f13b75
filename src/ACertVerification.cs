/*
 * Compares a certificate under check against a CA certificate by their issuer and subject
 * distinguished names. Passing a certificate to setChkCert or setGCaCert, directly or through a
 * constructor, stores it and copies its Issuer and Subject strings into the matching DN fields.
 * The protected verify() compares only those strings. Subclasses supply the public
 * verify(X509Certificate2) and can call it after both certificates are set.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
    /// <summary>
    /// 証明書の検証抽象クラス
    /// </summary>
    abstract class ACertVerification : ICertVerification
    {
        protected X509Certificate2 chkCert;
        protected X509Certificate2 gCaCert;
        /// <summary>
        /// The four DN fields start empty, so with neither certificate set, verify() compares empty
        /// with empty and returns true.
        /// </summary>
        protected string chkCertIssuerDN = string.Empty;
        protected string chkCertSubjectDN = string.Empty;
        protected string gCaCertIssuerDN = string.Empty;
        protected string gCaCertSubjectDN = string.Empty;

        public abstract bool verify(X509Certificate2 checkCert);

        public ACertVerification() { }

        public ACertVerification(X509Certificate2 docCert)
        {
            setChkCert(docCert);
        }

        public ACertVerification(X509Certificate2 docCert, X509Certificate2 caCert)
        {
            setChkCert(docCert);
            setGCaCert(caCert);
        }

        /// <summary>
        /// Returns true only when both pairs match with ordinal, case-sensitive string equality:
        /// the checked issuer against the CA issuer, and the checked subject against the CA
        /// subject. One mismatch is enough for false.
        /// </summary>
        protected bool verify()
        {
            bool res = true;

            if (!getChkCertIssuerDN().Equals(getGCaCertIssuerDN()))
            {
                res = false;
            }

            if (!getChkCertSubjectDN().Equals(getGCaCertSubjectDN()))
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// The certificate must not be null, because its Issuer and Subject are read at once.
        /// </summary>
        public void setChkCert(X509Certificate2 cert)
        {
            chkCert = cert;
            setChkCertIssuerDN(cert.Issuer);
            setChkCertSubjectDN(cert.Subject);
        }

        public void setChkCertIssuerDN(string dn)
        {
            chkCertIssuerDN = dn;
        }

        public void setChkCertSubjectDN(string dn)
        {
            chkCertSubjectDN = dn;
        }

        public string getChkCertIssuerDN()
        {
            return chkCertIssuerDN;
        }

        public string getChkCertSubjectDN()
        {
            return chkCertSubjectDN;
        }

        public void setGCaCert(X509Certificate2 cert)
        {
            gCaCert = cert;
            setGCaCertIssuerDN(cert.Issuer);
            setGCaCertSubjectDN(cert.Subject);
        }

        public void setGCaCertIssuerDN(string dn)
        {
            gCaCertIssuerDN = dn;
        }

        public void setGCaCertSubjectDN(string dn)
        {
            gCaCertSubjectDN = dn;
        }

        public string getGCaCertIssuerDN()
        {
            return gCaCertIssuerDN;
        }

        public string getGCaCertSubjectDN()
        {
            return gCaCertSubjectDN;
        }
    }
}
