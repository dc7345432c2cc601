/// <summary>
/// Names sixteen parts of a rider and bike, each given an explicit integer value from 0 to 15.
/// </summary>
public enum BikePart
{
    RightHand = 0,
    RightShoulder = 1,
    RightFoot = 2,
    RightLeg = 3,
    Head = 4,
    Body = 5,
    FrontSuspensionCover = 6,
    Bike = 7,
    RearSuspension = 8,
    FrontSuspension = 9,
    RearWheel = 10,
    FrontWheel = 11,
    LeftHand = 12,
    LeftShoulder = 13,
    LeftFoot = 14,
    LeftLeg = 15,
}
