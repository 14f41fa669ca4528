/*
 * Accepts a server certificate only when X509Certificate2.Verify succeeds on the raw bytes. Any
 * exception during parsing or checking rejects the certificate.
 */
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using UnityEngine.Networking;

//HTTPS通信の証明書を検証するクラス
public class EGMCertificateHandler : CertificateHandler {
	protected override bool ValidateCertificate(byte[] certificateData) {
		try {
			X509Certificate2 certificate = new X509Certificate2(certificateData);
			return certificate.Verify();
		} catch(System.Exception) {
			return false;
		}
	}
}
