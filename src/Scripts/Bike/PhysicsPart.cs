// The particles of the bike and rider in BikePhysics.positions (48 slots).
public enum PhysicsPart
{
	RearWheelCenter = 0,
	RearWheelEdge = 1,
	FrontWheelCenter = 2,
	FrontWheelEdge = 3,
	RearDamperAttachment = 4,
	Fork = 5,
	HandleBar = 6,
	Ass = 7,
	RightKnee = 8,
	RightFoot = 9,
	LeftKnee = 10,
	LeftFoot = 11,
	Head = 12,
	RightHand = 36,
	LeftHand = 37,
	RightElbow = 38,
	LeftElbow = 39,
	Shoulder = 40,
	BikeCenterOfMass = 46,
	RiderCenterOfMass = 47,
}
