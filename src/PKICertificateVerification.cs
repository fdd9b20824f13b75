namespace QuavoNor
{
    /// <summary>
    /// 証明書検証クラスの生成
    /// </summary>
    static class PKICertificateVerification
    {
        /// <summary>
        /// The verification that VerifyCertificate runs; CertVerificationGPKI is the only one.
        /// </summary>
        public static ACertVerification getVerifyInstance()
        {
            return new CertVerificationGPKI();
        }
    }
}
