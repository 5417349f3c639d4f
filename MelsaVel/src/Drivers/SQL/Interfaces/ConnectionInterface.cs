/*
 * The contract each driver connection fulfils: escaping values, reporting cipher and TLS details,
 * changing encoding, and running QueryParams either for a returned result or through a
 * ResultDelegate callback.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public interface ConnectionInterface
    {
        bool IsBusy { get; set; }
        string ErrorString();
        string Escape(string value);
        string SSLCipher();
        string TLSVersion();
        QueryResultInterface Execute(Base.QueryParams q);
        void Execute(Base.QueryParams q, ResultDelegate cb);
        bool ChangeEncoding(string encoding);
    }
}
