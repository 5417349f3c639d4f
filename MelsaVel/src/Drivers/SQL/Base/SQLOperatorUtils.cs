namespace MelsaVel.Source.Drivers.SQL.Base
{
    public static class SQLOperatorUtils
    {
        /// <summary>
        /// The entry of a driver's Operators() list that separates groups of operators; the
        /// screens show a separator for it (a null entry).
        /// </summary>
        public const object Divider = null;
    }
}
