namespace MelsaVel.Source.Windows.Sync;

using System.Collections.Generic;
using System.Linq;
using Service;
using Service.Sync;

internal static class SyncStages
{
    /// <summary>The stage a step counts under: fetching the target's own dump belongs to Dump,
    /// everything else that moves a dump between sides to Transfer, and the rest to
    /// Restore.</summary>
    public static SyncStage StageOf(SyncStep step) => step.Kind switch
    {
        SyncStepKind.BackUpTarget or SyncStepKind.Dump or SyncStepKind.CheckDump => SyncStage.Dump,
        SyncStepKind.Download when step.Side == SyncSide.Target => SyncStage.Dump,
        SyncStepKind.Download or SyncStepKind.Upload or SyncStepKind.Decompress => SyncStage.Transfer,
        _ => SyncStage.Restore
    };

    /// <summary>The stages a plan's work moves through, in order. Without a plan, the dump
    /// stage is left out when the pair restores a file.</summary>
    public static List<SyncStage> Of(SyncPair pair, SyncPlan? plan)
    {
        // With no plan yet, Transfer is never listed and Dump is left out when the pair restores a
        // file.
        if (plan == null)
        {
            var without = new List<SyncStage> { SyncStage.Prepare };
            if (!pair.RestoresFile) without.Add(SyncStage.Dump);
            without.Add(SyncStage.Restore);
            without.Add(SyncStage.Done);
            return without;
        }

        // Only stages that some step maps to are kept, and they are always placed in the fixed
        // Dump, Transfer, Restore order; Prepare and Done always appear.
        var stages = new HashSet<SyncStage>(plan.Steps.Select(StageOf));
        var order = new List<SyncStage> { SyncStage.Prepare };
        order.AddRange(new[] { SyncStage.Dump, SyncStage.Transfer, SyncStage.Restore }.Where(stages.Contains));
        order.Add(SyncStage.Done);
        return order;
    }
}
