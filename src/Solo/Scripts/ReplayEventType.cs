// The sound events a replay records, stored as UInt16.
public enum ReplayEventType : ushort
{
    None = 0,
    Jump,
    BikeImpact,
    RiderArgh,
    BodyTorsoHit,
    BodyLimbHit,
    WheelCrunch,
    StartsRocket,
    Backflip,
    Frontflip,
    BackflipFailed,
    FrontflipFailed,
}
