/*
 * Checks that every bike model's default skin defines an entry for every BikePart value. The test
 * builds a BikeSkin for each of the eight bike indexes and asks it for each enum member. Adding a
 * BikePart member therefore means every bike's data needs an entry for that part, even for a bike
 * without one.
 */
using System;
using Drasania.Net;
using SharpUnit;

public class BikeSkin_Test : TestCase
{
	/// <summary>
	/// Sample skin in JSON form: a number plate string, a parts map keyed by part name, an empty
	/// decals list and a bike class number. Each part has an id and, for colorable parts, a list of
	/// hex color strings.
	/// </summary>
	private const string careerAceSkin =
"{\"number plate\":\"[ACE]\",\n" +
"\"parts\":{\"RearWheel\":{\"id\":6},\n" +
"\"FrontSuspensionCover\":{\"id\":-1},\n" +
"\"FrontSuspension\":{\"id\":4,\n" +
"\"colors\":[]},\n" +
"\"RearSuspension\":{\"id\":4,\n" +
"\"colors\":[]},\n" +
"\"Bike\":{\"id\":4,\n" +
"\"colors\":[\"FFD700\",\n" +
"\"505050\"]},\n" +
"\"RightHand\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"RightShoulder\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"RightFoot\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"RightLeg\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"Head\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"Body\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"LeftHand\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"LeftShoulder\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"LeftFoot\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"LeftLeg\":{\"id\":0,\n" +
"\"colors\":[\"050505\",\n" +
"\"FFD800\"]},\n" +
"\"FrontWheel\":{\"id\":6}},\n" +
"\"decals\":[],\n" +
"\"bike class\":4}";
	
	/// <summary>
	/// Same shape as careerAceSkin, but the keys come in a different order and some parts carry
	/// three colors or only one.
	/// </summary>
	private const string playerSkin =
"{\"parts\":" +
"{\"Bike\":{\"id\":3,\n" +
"\"colors\":[\"27A600\",\n" +
"\"505050\",\n" +
"\"FCD54E\"]},\n" +
"\"RearSuspension\":{\"id\":3,\n" +
"\"colors\":[\"27A600\",\n" +
"\"505050\",\n" +
"\"FCD54E\"]},\n" +
"\"FrontSuspension\":{\"id\":3,\n" +
"\"colors\":[]},\n" +
"\"FrontSuspensionCover\":{\"id\":-1},\n" +
"\"RearWheel\":{\"id\":3},\n" +
"\"FrontWheel\":{\"id\":3},\n" +
"\"RightHand\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"RightShoulder\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"RightFoot\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"RightLeg\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"Head\":{\"id\":1337,\n" +
"\"colors\":[\"003FE0\"]},\n" +
"\"Body\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"LeftHand\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"LeftShoulder\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"LeftFoot\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]},\n" +
"\"LeftLeg\":{\"id\":0,\n" +
"\"colors\":[\"003FE0\",\n" +
"\"BABABA\"]}},\n" +
"\"decals\":[],\n" +
"\"bike class\":3,\n" +
"\"number plate\":\"77\"}";
	
	public BikeSkin_Test()
	{
	}
	
	public override void SetUp()
	{
	}
	
	public override void TearDown()
	{
	}
	
	[UnitTest]
	public void TestBikesHaveAllParts()
	{
		// Bike indexes run from 0 to 7. The failure message counts from one, so index 0 is
		// reported as Bike #1.
		for (int bike = 0; bike < 8; bike++)
		{
			BikeSkin skin = new BikeSkin(bike, 0, null, null);
			
			foreach (BikePart part in Enum.GetValues(typeof(BikePart)))
			{
				// GetSkinPart must return non-null for every part. The message appends the
				// serialized skinParts keys, so a failure also shows which parts the bike did
				// define.
				Assert.True(skin.GetSkinPart(part) != null, "Bike #" + (bike + 1) + " is missing part " + part + ". Set the part's id to -1 if the bike doesn't have a " + part + "." + JSON.Serialize(skin.skinParts.Keys));
			}
		}
	}
}
