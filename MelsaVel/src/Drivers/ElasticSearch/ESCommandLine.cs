/*
 * Declares eight HTTP error kinds and four TLS modes, and each enum defaults to its first member,
 * 0.
 */
namespace MelsaVel.Source.Drivers.ElasticSearch;

internal enum ESHttpErrorKind
{
    InvalidEndpoint,
    InvalidCACertificate,
    TLSValidationFailed,
    InvalidDocument,
    InvalidResponse,
    HttpStatus,
    InvalidJson,
    Network
}
internal enum ESTlsMode
{
    Disabled,
    SystemCA,
    CustomCA,
    AllowInvalidCertificates
}
