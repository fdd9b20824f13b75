/*
 * Answers a command with true only when a certificate is loaded in the shared client data and the
 * bias-corrected current time lies between its NotBefore and NotAfter, both ends included.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
    /// <summary>
    /// 読込済みの証明書が有効期間内かを返す。時刻はサーバ時刻との差分（timeBias）で補正する。
    /// </summary>
    class IsInCertificateValidity : APeldavikCommand
    {
        public IsInCertificateValidity()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>() { args };
            X509Certificate2 certificate = AppServer.clientData.certificate;
            // timeBias is added as milliseconds; for example, 1500 moves now 1.5 seconds later
            // before the range check.
            DateTime now = DateTime.Now + new TimeSpan(0, 0, 0, 0, AppServer.clientData.timeBias);
            bool valid = certificate != null && certificate.NotBefore <= now && now <= certificate.NotAfter;
            list[0].status = valid ? CallData.STATUS_TRUE : CallData.STATUS_FALSE;
            return list;
        }
    }
}
