/*
 * Downloads missing track data in the background, one track at a time, then destroys its own
 * object. Every frame it polls the TrackDownloader. Once the retry delay has run out and no
 * download is running, it picks the first track without data from the first eligible division, and
 * it destroys itself when none qualifies.
 */
using System.Linq;
using UnityEngine;

public class NinjaTrackDownloader : MonoBehaviour {
    readonly TrackDownloader trackDownloader = new TrackDownloader();
    bool isDownloading;
    float tryAgainIn;

    private void Awake() {
        // The first search waits 5 seconds.
        this.tryAgainIn = 5;
    }

    public static void FindAndDestroy() {
        var downloader = FindObjectOfType<NinjaTrackDownloader>();
        if (downloader != null) {
            Destroy(downloader.gameObject);
        }
    }

    void Update() {
        trackDownloader.Poll();
        if (!isDownloading && tryAgainIn < 0) {
            var divisions = Divisions.instance.divisions;

            DivisionDescriptor prevDivision = null;
            foreach (var division in divisions) {
                var undownloaded = division.tracks.FirstOrDefault(track => !track.hasTrackData);
                if (undownloaded != null) {
                    // A division is eligible if it is the first one or the division before it has
                    // at least three completed tracks.
                    if (prevDivision == null || prevDivision.tracks.Count(t => t.completed) >= 3) {
                        isDownloading = true;
                        this.trackDownloader.DownloadTrack(undownloaded,
                            () => {
                                this.isDownloading = false;
                            },
                            msg => {
                                this.isDownloading = false;
                                // A failure delays the next search by 10 seconds.
                                tryAgainIn = 10;
                                Debug.LogWarning(msg);
                            });
                        break;
                    }
                }
                prevDivision = division;
            }

            if (!isDownloading) {
                Destroy(this.gameObject);
            }
        } else {
            // This also runs during a download, so after a success the delay has usually expired
            // and the next search starts at once.
            tryAgainIn -= Time.deltaTime;
        }
    }
}
