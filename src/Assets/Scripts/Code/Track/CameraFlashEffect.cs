/*
 * Lights a pool of flash sprites at random spots: Create reads the rate, count, image and size
 * from the effect settings, builds that many hidden sprites under a new child of parent, and
 * Update turns each on and off. An active flash counts down FlashTime and then hides, and an idle
 * one may light up at a random point of the width by height area.
 */
using UnityEngine;

// Camera flashes going off in a background crowd: small sprites that light up for a moment at random spots.
public class CameraFlashEffect : MonoBehaviour
{
    private const float FlashTime = 0.08f;

    private Sprite[] flashes;
    private float[] timeLeft;
    private float flashesPerSecond;
    private float width;
    private float height;

    public static CameraFlashEffect Create(MutableDictionary effect, Transform parent, float width, float height, float scale)
    {
        GameObject go = new GameObject("Camera Flashes");
        go.transform.parent = parent;
        go.transform.localPosition = new Vector3(0f, 0f, -0.1f);
        CameraFlashEffect fx = go.AddComponent<CameraFlashEffect>();
        fx.width = width;
        fx.height = height;
        fx.flashesPerSecond = effect["rate"].WithDefault(2f);

        // At least one flash is made, so Update's division by flashes.Length never sees zero.
        int count = Mathf.Max(1, effect["count"].WithDefault(8));
        string image = effect["image"].WithDefault("Effects/camera_flash");
        float size = effect["size"].WithDefault(24f) * scale;
        fx.flashes = new Sprite[count];
        fx.timeLeft = new float[count];
        for (int i = 0; i < count; i++)
        {
            Sprite flash = Sprite.Create("Flash", image, "Materials/Alpha Blend");
            flash.size = new Vector2(size, size);
            flash.ReMesh();
            flash.renderer.material.renderQueue = (int)GameRenderQueue.CameraFlashes;
            flash.transform.parent = go.transform;
            flash.gameObject.SetActive(false);
            fx.flashes[i] = flash;
        }
        return fx;
    }

    void Update()
    {
        // Each idle flash gets an equal share of the rate per frame. With rate 2, count 8 and 60
        // frames a second, that is about 0.0042 a flash and 2 flashes a second in all, a little
        // fewer while some are lit.
        float chance = flashesPerSecond * Time.deltaTime / flashes.Length;
        for (int i = 0; i < flashes.Length; i++)
        {
            GameObject flash = flashes[i].gameObject;
            if (flash.activeSelf)
            {
                timeLeft[i] -= Time.deltaTime;
                if (timeLeft[i] <= 0f)
                    flash.SetActive(false);
            }
            else if (Random.value < chance)
            {
                // The area starts at the effect's local origin, so flashes land from (0,0) to
                // (width,height).
                flashes[i].transform.localPosition = new Vector3(Random.Range(0f, width), Random.Range(0f, height), 0f);
                timeLeft[i] = FlashTime;
                flash.SetActive(true);
            }
        }
    }
}
