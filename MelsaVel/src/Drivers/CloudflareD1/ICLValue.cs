namespace MelsaVel.Source.Drivers.CloudflareD1;

/// <summary>A cell of a D1 result: a plain value (CLValue) or base64 bytes (CLValueBase64).</summary>
public interface ICLValue
{
}
