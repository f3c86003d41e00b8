namespace Circuit
{
    /// <summary>
    /// How long a scope track stays. Only Permanent tracks are saved with the circuit; AutoAdded
    /// tracks follow the selection; Deactivated tracks are greyed and dropped after a short while;
    /// Screen tracks are drawn in a neutral colour; None marks a track as not counting as one.
    /// </summary>
    public enum ScopeTrackRetentionPolicy
    {
        None,
        Screen,
        AutoAdded,
        Permanent,
        Deactivated,
    }
}
