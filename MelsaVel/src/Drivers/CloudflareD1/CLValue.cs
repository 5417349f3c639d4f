/*
 * Cell variants: CLValueBase64 holds blob bytes as hex text; CLValue holds any other value or
 * null.
 */
namespace MelsaVel.Source.Drivers.CloudflareD1;

public struct CLValueBase64 : ICLValue
{
    public string Hex;

    public CLValueBase64(string hex)
    {
        Hex = hex;
    }
}

public struct CLValue : ICLValue
{
    public object? Value;

    public CLValue(object? value)
    {
        Value = value;
    }
}
