namespace Aris;

/// <summary>对应 aris_trigger_mode。</summary>
/// <remarks>
/// Each value is passed to aris_set_trigger_mode as a plain int, so the numbers must match the
/// C enum.
/// </remarks>
public enum TriggerMode : int
{
    Software = 0,
    External = 1,
    FreeRunEdge = 2,
}
