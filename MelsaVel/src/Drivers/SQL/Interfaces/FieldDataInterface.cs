/*
 * One field's value in two forms, current and edited, each with its own hex flag, plus a modified
 * flag, a constant and raw bytes.
 */
namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    public interface FieldDataInterface
    {
        string Constant { get; set; }
        string Data { get; set; }
        bool IsHex { get; set; }
        string EditedData { get; set; }
        bool? EditedIsHex { get; set; }
        bool IsModified { get; set; }
        byte[] Binary { get; set; }
    }
}
