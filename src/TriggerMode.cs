namespace Aris;

/// <summary>对应 aris_trigger_mode。</summary>
public enum TriggerMode : int
{
    /// <summary>
    /// Each value is passed to aris_set_trigger_mode as a plain int, so the numbers must match the
    /// C enum.
    /// </summary>
    Software = 0,
    External = 1,
    FreeRunEdge = 2,
}
