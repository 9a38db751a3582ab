namespace SonicSharp
{
    /// <summary>
    /// States of the per-key onset detector of OscSim.GetOscGroupOnset (onsOscGroupState).
    /// </summary>
    public static class OscOnsetDetector
    {
        public enum State { Waiting }
    }
}
