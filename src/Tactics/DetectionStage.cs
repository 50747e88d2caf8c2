namespace VikingAI.Tactics
{
    /// <summary>
    /// Detection stages in rising order, so stages compare with &lt; and &gt;=.
    /// </summary>
    public enum DetectionStage
    {
        Unaware = 0,
        Suspicious = 1,
        Alerted = 2,
        Engaged = 3
    }
}
