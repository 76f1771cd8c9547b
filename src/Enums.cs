/*
 * Shared enums for settings cards, the character data session phases, its denial reasons and save
 * results, plus device and role kinds used elsewhere.
 */
namespace UltimateQOL
{
    internal enum CardKind  { Toggle, Number, Key, Text, Color, Action }

    internal enum CdPhase  { Waiting, Evaluating, Restoring, WaitUpload, Registering, Active, Closing }

    internal enum CdProbe  { None, Valid, Inconsistent }

    internal enum CdReason
    {
        None,
        ModRequired,
        ProtocolMismatch,
        NewCharacterRequired,
        LimitReached,
        CharacterInconsistent,
        RestoreFailed,
        Timeout,
        ArchivePending,
        NeedsDecision,
        StoreUnavailable,
        WrongIdentity,
        UploadRejected,
        MissingContent,
        AlreadyConnected,
        RestoreInProgress,
    }

    internal enum CdSaveResult
    {
        Ok,
        StaleRevision,
        RevisionGap,
        WrongGeneration,
        WrongWorld,
        WrongIdentity,
        Invalid,
        TooLarge,
        Blocked,
        IoError,
    }

    /// <summary>
    /// Starts at 1, so the following members are numbered 2 to 5 and 0 is not a defined value.
    /// </summary>
    internal enum CdStateCode  { Restore = 1, NeedUpload, Registered, Denied, Maintenance }

    /// <summary>
    /// Busy is fixed at 9 while the others run from 0 to 4.
    /// </summary>
    internal enum CdWhy  { Periodic, World, Death, Leaving, Changed, Busy = 9 }

    internal enum DeviceKind  { Torch, Fire, Cooking, Fermenter, Beehive, SapCollector, Shield, Ballista }

    internal enum MgRole  { Player, Moderator, Admin, Master }
}
