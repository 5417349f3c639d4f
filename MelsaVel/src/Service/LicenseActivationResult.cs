/*
 * Immutable outcome of a license activation: a kind, plus a contact email (empty by default) and a
 * numeric code (zero by default).
 */
namespace MelsaVel.Source.Service
{
    public sealed class LicenseActivationResult
    {
        public LicenseActivationResult(LicenseActivationKind kind, string contactEmail = "", int code = 0)
        {
            Kind = kind;
            ContactEmail = contactEmail;
            Code = code;
        }

        public LicenseActivationKind Kind { get; }

        public string ContactEmail { get; }

        public int Code { get; }
    }
}
