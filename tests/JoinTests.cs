using UnityEngine;
using Xunit;

public class JoinTests : GameTest
{
	// A number plate as PlateRenderManager has its renderer draw one: the texture is there a frame later.
	static Color[] Plate(string number)
	{
		var plate = new GameObject("Number Plate Renderer").AddComponent<RenderPlate>();
		plate.CreateOverlay(number, -15f, 1f);
		FrameLoop.RunFrame();
		Texture2D texture = plate.GetTextureIfReady();
		return texture.GetPixels(0, 0, texture.width, texture.height);
	}

	[Fact]
	public void TwoPlateNumbersGiveTwoDifferentTextures()
	{
		// xUnit compares the two pixel arrays element by element.
		Assert.NotEqual(Plate("12"), Plate("47"));
	}
}
