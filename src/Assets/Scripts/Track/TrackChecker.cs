/*
 * Finds a division's tracks that have no local data file and passes them to DownloadIfNeeded,
 * which logs and invokes onSuccess; Poll forwards to an owned TrackDownloader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;

public class TrackChecker : Pollable
{
	private TrackDownloader downloader = new TrackDownloader();

	public void CheckDivision( DivisionDescriptor division, Action onSuccess, Action<string> onFailed,  Action onCancel)
	{
		var tracks = GetTracksWithMissingData( division);
		DownloadIfNeeded( tracks, onSuccess, onCancel);
	}

	/// <summary>
	/// An optional list lets callers collect across divisions; filenames already present are
	/// skipped, so each track appears once.
	/// </summary>
	private static List<TrackDescriptor> GetTracksWithMissingData( DivisionDescriptor division, List<TrackDescriptor> list = null)
	{
		list = list ?? new List<TrackDescriptor>();

		foreach (var track in division.tracks)
		{
			if (list.Any( t => t.filename == track.filename))
				continue;

			if (!track.hasTrackData)
				list.Add( track);
		}

		return list;
	}

	private static void DownloadIfNeeded( List<TrackDescriptor> list, Action onSuccess, Action onCancel)
	{
		Debug.Log( " DownloadIfNeeded ______________1  222");

		if (onSuccess != null)
			onSuccess();
		
		return;
	}

	public void Poll()
	{
		if (downloader != null)
			downloader.Poll();
	}
}
