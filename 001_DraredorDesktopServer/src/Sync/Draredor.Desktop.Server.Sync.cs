using System;
using System.Collections.Generic;

namespace Draredor.Desktop.Server.Sync;

/// <summary>
/// One business's sync as rendered in the company-center panel: who the business is (name + ownership
/// state), whether it is being handled and what needs human action (the typed <paramref name="Issues"/>).
/// There is no "Attention" boolean for the view to invent a decision from.
/// View-only: nothing here decides, and <see cref="Label"/>/<see cref="Mode"/> are text the View prints
/// verbatim. <see cref="DetailsUrl"/> is the panel-detail route the view links an issue line to.
/// </summary>
public sealed record BusinessSync(
    Guid Id,
    string Name,
    bool Hidden,
    string State,
    string Label,
    string Mode,
    bool Busy,
    bool CanRetry,
    int Pending,
    int Incoming,
    bool Unprepared,
    int Conflicts,
    string Error,
    string LastSuccess,
    string Next,
    List<PendingArea> Areas,
    List<CenterConflict> Issues,
    string DetailsUrl,
    bool Automatic);
