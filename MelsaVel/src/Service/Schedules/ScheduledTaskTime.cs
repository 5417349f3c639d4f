/*
 * Holds a time as optional year, month, day, weekday and hour, plus a required minute.
 */
namespace MelsaVel.Source.Service.Schedules
{
    readonly record struct ScheduledTaskTime(int? Year, int? Month, int? Day, int? Weekday, int? Hour, int Minute);
}
