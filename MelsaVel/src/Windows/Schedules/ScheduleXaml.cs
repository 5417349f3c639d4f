using System;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MelsaVel.Source.Windows.Schedules;

/// <summary>XAML snippets of the schedule screens, parsed with the WPF and XAML namespaces already declared.</summary>
internal static class ScheduleXaml
{
    private static ControlTemplate plainButtonTemplate;

    public static T Parse<T>(string xaml) where T : class
    {
        var context = new ParserContext();
        context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
        context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
        return (T)XamlReader.Parse(xaml, context);
    }

    /// <summary>A button drawn as its content alone: no border, no background, no focus rectangle.</summary>
    public static ControlTemplate PlainButtonTemplate => plainButtonTemplate ??= Parse<ControlTemplate>(@"
<ControlTemplate TargetType='Button'>
  <Border Background='Transparent'>
    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' />
  </Border>
</ControlTemplate>");
}

/// <summary>What the schedule form, detail and run log views ask of the screen that hosts the schedules.</summary>
internal interface IBackupScheduleHost
{
    bool CanRun { get; }

    void NewSchedule();

    void RunOrStop(Guid id);

    void ScheduleDidChange(Service.Schedules.BackupSchedule schedule);

    void Approve(Guid id, Action<bool> completion = null);

    System.Threading.Tasks.Task<bool?> ApprovalAsync(Service.Schedules.BackupSchedule schedule);

    System.Threading.Tasks.Task<(string Title, System.Windows.Documents.FlowDocument Document)?> ApprovalDetailsAsync(Service.Schedules.BackupSchedule schedule);

    void TestScript(Service.Schedules.BackupScriptHook hook, Service.Schedules.BackupSchedule schedule, bool isAfter);
}
