// Stands in for the error codes of the WinSparkle updater's native API (arm64\WinSparkle.dll, with the
// host-UI callbacks the app registers), which no registry serves and which is not here. Only the code the
// app compares against; its number is this stand-in's own and must be taken from the updater's header
// when the real library ships.
namespace MelsaVel.Source.Windows
{
    public enum SparkleErrorCode
    {
        BadSignature = 1
    }
}
