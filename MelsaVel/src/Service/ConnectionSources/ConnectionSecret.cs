namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>Which password of a connection: the database's or the SSH server's.</summary>
    public enum ConnectionSecret
    {
        Database,
        Server
    }
}
