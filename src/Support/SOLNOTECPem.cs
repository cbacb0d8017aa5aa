/*
 * Certificate helpers for the TLS links. selfSigned makes a fresh RSA key and a self-signed
 * certificate for it and hands both back as PEM text (certificate, PKCS#8 private key). certificate
 * turns such a PEM pair back into an X509Certificate2 that carries its private key, after checking
 * that the key really belongs to the certificate, and re-imports it through PKCS#12 so SslStream can
 * present it on every platform. rsaPublicKey reads the RSA modulus and exponent used in the
 * pairing secret.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    // PEM certificate / key pairs (RSA, SHA-256)
    public static class SOLNOTECPem {
        // Make a self-signed RSA certificate CN=commonName, valid from yesterday for the given years
        public static bool selfSigned( string commonName, out string certificatePem, out string privateKeyPem, int years, int bits, Action<string> console, Action<string, Exception> exception ) {
            console?.Invoke( $"[SOLNOTECPem.selfSigned] CN={commonName} | {years} year(s) | {bits} bits" );
            certificatePem = string.Empty;
            privateKeyPem = string.Empty;
            try {
                using ( RSA rsa = RSA.Create( bits ) ) {
                    var name = new X500DistinguishedNameBuilder();
                    name.AddCommonName( commonName ?? string.Empty );
                    var request = new CertificateRequest( name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
                    request.CertificateExtensions.Add( new X509BasicConstraintsExtension( false, false, 0, false ) );
                    request.CertificateExtensions.Add( new X509KeyUsageExtension( X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false ) );
                    var usages = new OidCollection { new Oid( "1.3.6.1.5.5.7.3.1" ), new Oid( "1.3.6.1.5.5.7.3.2" ) };  //* TLS server and client
                    request.CertificateExtensions.Add( new X509EnhancedKeyUsageExtension( usages, false ) );
                    DateTimeOffset from = DateTimeOffset.UtcNow.AddDays( -1 );  //* tolerate clocks running behind
                    using ( X509Certificate2 certificate = request.CreateSelfSigned( from, from.AddYears( years ) ) ) {
                        certificatePem = certificate.ExportCertificatePem();
                        privateKeyPem = rsa.ExportPkcs8PrivateKeyPem();
                    }
                }
                return true;
            } catch ( Exception e ) {
                certificatePem = string.Empty;
                privateKeyPem = string.Empty;
                exception?.Invoke( "[SOLNOTECPem.selfSigned] exception", e );
                return false;
            }
        }

        // Certificate with its private key, ready for SslStream - null when the pair is not valid
        public static X509Certificate2 certificate( string certificatePem, string privateKeyPem, Action<string> console, Action<string, Exception> exception ) {
            console?.Invoke( "[SOLNOTECPem.certificate]" );
            if ( string.IsNullOrWhiteSpace( certificatePem ) || string.IsNullOrWhiteSpace( privateKeyPem ) ) {
                console?.Invoke( "[SOLNOTECPem.certificate] certificate or private key missing" );
                return null;
            }
            try {
                using ( X509Certificate2 plain = X509Certificate2.CreateFromPem( certificatePem ) )
                using ( RSA key = RSA.Create() )
                using ( RSA pub = plain.GetRSAPublicKey() ) {
                    if ( pub == null ) {
                        console?.Invoke( "[SOLNOTECPem.certificate] not an RSA certificate" );
                        return null;
                    }
                    key.ImportFromPem( privateKeyPem );
                    // The key must sign what the certificate's public key verifies.
                    byte[] probe = RandomNumberGenerator.GetBytes( 32 );
                    if ( !pub.VerifyData( probe, key.SignData( probe, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ) ) {
                        console?.Invoke( "[SOLNOTECPem.certificate] private key does not match the certificate" );
                        return null;
                    }
                    using ( X509Certificate2 paired = plain.CopyWithPrivateKey( key ) ) {
                        return X509CertificateLoader.LoadPkcs12( paired.Export( X509ContentType.Pkcs12 ), null );  //* persisted form - usable by SslStream
                    }
                }
            } catch ( Exception e ) when ( e is CryptographicException || e is ArgumentException ) {
                console?.Invoke( $"[SOLNOTECPem.certificate] invalid certificate / key pair | {e.Message}" );
                return null;
            } catch ( Exception e ) {
                exception?.Invoke( "[SOLNOTECPem.certificate] exception", e );
                return null;
            }
        }

        // Public RSA parameters (modulus, exponent) of a certificate
        public static RSAParameters rsaPublicKey( X509Certificate2 certificate ) {
            if ( certificate == null ) throw new ArgumentNullException( nameof( certificate ) );
            using ( RSA rsa = certificate.GetRSAPublicKey() ) {
                if ( rsa == null ) throw new CryptographicException( "SOLNOTECPem: not an RSA certificate" );
                return rsa.ExportParameters( false );
            }
        }
    }
}
