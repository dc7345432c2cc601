/*
 * Plays a short animation: a node slides up from below, waits, slides back down, and then the
 * object destroys itself. Alongside this, the listed animations restart one after another at
 * random short intervals. Both sequences run as coroutines started in Start.
 */
using UnityEngine;
using System.Collections;



public class EasterEgg1 : MonoBehaviour {
  [SerializeField] Animation[] animations;
  [SerializeField] Transform transNode;

  void Awake () {
    // Starts hidden at y = −200, the point where the downward slide in Animate stops.
    transNode.localPosition = new Vector3(0, -200, 0);
  }

	void Start () {
    StartCoroutine(RadicalRoutine.Create(Animate()).enumerator);
    StartCoroutine(RadicalRoutine.Create(AnimateHands()).enumerator);
	}

  IEnumerator AnimateHands() {
    foreach (var anim in animations) {
      anim.Stop();
      anim.Play();
      // Each animation starts 0.1 to 0.4 s after the previous one.
      yield return new Wait(Random.Range(0.1f, 0.4f));
    }
  }

  IEnumerator Animate() {
    // Rises at 100 units per second until y reaches −15: the 185 units from −200 take about 1.85
    // s.
    yield return new DoWhile(() => transNode.localPosition += new Vector3(0, 100, 0) * Time.deltaTime, () => transNode.localPosition.y < -15, float.MaxValue);
    yield return new Wait(6);
    // After a 6 s wait, the node sinks at the same speed back to −200; the object is then
    // destroyed.
    yield return new DoWhile(() => transNode.localPosition -= new Vector3(0, 100, 0) * Time.deltaTime, () => transNode.localPosition.y > -200, float.MaxValue);
    Destroy(gameObject);
  }
}
