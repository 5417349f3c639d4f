using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// One field of a row: the value as loaded (Data) beside the pending edit (EditedData), a SQL
    /// constant chosen instead of a value, and the raw bytes of a binary value.
    /// </summary>
    public class FieldData : FieldDataInterface
    {
        public string Constant { get; set; }
        public string Data { get; set; }
        public bool IsHex { get; set; }
        public string EditedData { get; set; }
        public bool? EditedIsHex { get; set; }
        public bool IsModified { get; set; }
        public byte[] Binary { get; set; }
    }
}
