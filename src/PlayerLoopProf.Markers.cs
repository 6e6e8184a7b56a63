namespace UltraPerformance;

public static partial class PlayerLoopProf
{
    // Marker types that name the systems Install adds to the player loop: Begin<Phase> and
    // End<Phase> around each wrapped phase, and End<FrameEnd> for the trace's end of frame.
    private struct Begin<TPhase> { }
    private struct End<TPhase> { }
    private struct FrameEnd { }
}
