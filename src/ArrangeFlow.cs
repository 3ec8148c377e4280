using System;
using System.Collections.Generic;
using System.Linq;

namespace MonitorAlign {
    /// <summary>What the suggestion point means, derived from the current layout.</summary>
    public enum SuggestionKind {
        /// <summary>No neighbour on any side, so nothing is offered.</summary>
        NoMatch,
        /// <summary>Every neighbour is already adjacent with a full overlap; nothing to change.</summary>
        AlreadyArranged,
        /// <summary>There is a neighbour that should be moved.</summary>
        Offer
    }

    /// <summary>
    /// Results of applying a layout change; only Applied means the moves took effect.
    /// </summary>
    public enum ApplyOutcome { Applied, MonitorsDiffer, Failed, NotFound }

    public enum Side { Top, Bottom, Left, Right }

    /// <summary>Source of live monitor rectangles. The real one queries Windows; tests supply fixed lists.</summary>
    public interface IDisplayProvider {
        /// <summary>
        /// Returns a fresh list on each call; callers should not assume it matches the previous
        /// call.
        /// </summary>
        List<LiveDisplay> Live();
    }

    /// <summary>Timing abstraction; tests drive it by hand instead of waiting on real clocks.</summary>
    public interface IClock {
        DateTime UtcNow { get; }
    }

    public interface IDeferrer {
        /// <summary>
        /// Runs action after ms milliseconds; Cancel drops what is still pending.
        /// </summary>
        void Defer(int ms, Action action);
        void Cancel();
    }

    /// <summary>Which edge was picked, and where along it.</summary>
    public struct EdgePick {
        public Side Side;
        /// <summary>
        /// Offset along the picked side, paired with the point on that edge in EdgePt.
        /// </summary>
        public int Pos;
        public Pt EdgePt;
    }

    /// <summary>Applies a batch of origin moves and, when needed, a new main monitor. Side-effecting.</summary>
    public interface IArranger {
        /// <summary>
        /// Returns false when the batch could not be applied; newMainKey may name the monitor that
        /// becomes main.
        /// </summary>
        bool Apply(IList<OriginMove> moves, string newMainKey, string label);
    }
}
