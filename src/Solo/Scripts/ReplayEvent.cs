/*
 * Stores gameplay sound events as fixed 8-byte records and collects them in a list of fixed-size
 * array batches, so adding an event never copies earlier ones. ReplayEventList hands its batches,
 * plus the fill count of the last batch, to ReplayEventListEnum. That enumerator walks the full
 * batches and stops at that count in the last one. ReplayEventPlayer maps each event type to a
 * BikeSound call when a replay plays them back.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;

public struct ReplayEvent {
    /// <summary>
    /// 4-byte time, 2-byte type, 1-byte strength and 1 padding byte, matching what SaveToFile
    /// writes and ReadFromFile reads.
    /// </summary>
    public const Int32 StorageSize = 8;

    public ReplayEventType type;
    public float time;
    public float strength;

    public ReplayEvent(ReplayEventType type)
    {
        this.type = type;
        this.time = 0;
        this.strength = 0;
    }

    public void SaveToFile(BinaryWriter writer)
    {
        writer.Write(time);
        writer.Write((UInt16)type);
        // Strength is quantized to a byte, so only values from 0 to 1 survive the round trip. For
        // example, 0.5 gives 127.5, which truncates to 127 and reads back as about 0.498.
        writer.Write((byte)(strength * 255));
        writer.Write((byte)0);  // padding.
    }

    public void ReadFromFile(BinaryReader reader)
    {
        time = reader.ReadSingle();
        UInt16 evType = reader.ReadUInt16();
        byte strengthSerialized = reader.ReadByte();
        reader.ReadByte();      // padding.
        type = (ReplayEventType)evType;
        strength = (float)strengthSerialized / 255f;
    }
}

public class ReplayEventList : IEnumerable {
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public int numEvents {
        get { return m_numEvents; }
    }

    /// <summary>
    /// batchSize sets the length of every batch array. For ReadFromFile it is also the exact number
    /// of records read.
    /// </summary>
    public ReplayEventList(int batchSize)
    {
        this.batchSize = batchSize;
        m_numEvents = 0;
        indexInBatch = 0;
    }

    public void AddEvent(ReplayEvent replayEvent)
    {
        // The first batch is created lazily, so an empty or cleared list holds no arrays.
        if (m_numEvents == 0) {
            ReplayEvent[] newBatch = new ReplayEvent[batchSize];
            events.Add(newBatch);
        }

        // Example: batchSize 100 and 250 adds give three batches with indexInBatch 50. The
        // enumerator uses 50 as the length of the last batch.
        if (indexInBatch == batchSize) {
            ReplayEvent[] newBatch = new ReplayEvent[batchSize];
            events.Add(newBatch);
            indexInBatch = 0;
        }
        
        ReplayEvent[] batch = events[events.Count - 1];
        batch [indexInBatch] = replayEvent;
        ++indexInBatch;
        ++m_numEvents;
    }

    public void SaveToFile(BinaryWriter writer)
    {
        if (numEvents == 0) {
            return;
        }

        foreach (var ev in this) {
            ev.SaveToFile(writer);
        }
    }

    public void ReadFromFile(BinaryReader reader)
    {
        // Reads exactly batchSize records into one full batch; the count comes from the
        // constructor, not from the stream. A zero batch size leaves the list as it was.
        if (batchSize == 0) {
            return;
        }
        Clear();

        var batch = new ReplayEvent[batchSize];
        events.Add(batch);
        for (int i = 0; i < batchSize; ++i) {
            batch[i].ReadFromFile(reader);
        }

        indexInBatch = batchSize;
        m_numEvents = batchSize;
    }

    public void Clear()
    {
        events.Clear();
        m_numEvents = 0;
        indexInBatch = 0;
    }

    #region private.

    private int batchSize;
    private int indexInBatch;
    private int m_numEvents;
    private List<ReplayEvent[]> events = new List<ReplayEvent[]>();

    public ReplayEventListEnum GetEnumerator()
    {
        // Passing indexInBatch lets the enumerator stop at the filled part of the last batch.
        return new ReplayEventListEnum(events, indexInBatch);
    }
    #endregion
}

public class ReplayEventListEnum : IEnumerator<ReplayEvent> {

    private List<ReplayEvent[]> events;
    private List<ReplayEvent[]>.Enumerator listEnum;
    private int currentIndex;
    private int lastBatchLength;

    public ReplayEventListEnum(List<ReplayEvent[]> events, int lastBatchLength)
    {
        this.events = events;
        this.lastBatchLength = lastBatchLength;
        this.Reset();
    }

    object IEnumerator.Current
    {
        get { return this.Current; }
    }

    void IDisposable.Dispose() { }

    public bool MoveNext()
    {
        // A currentIndex of -1 means the next batch must be fetched. When there are no more
        // batches, enumeration ends.
        if (currentIndex == -1) {
            if (!listEnum.MoveNext()) {
                return false;
            }
        }

        var batch = listEnum.Current;
        ++currentIndex;
        int currentBatchLength = batch.Length;
        // The last batch is identified by reference, and its usable length is the fill count
        // rather than the array length.
        if (batch == events[events.Count - 1]) {
            currentBatchLength = lastBatchLength;
        }
        // A finished batch resets the index and recurses to move into the next batch.
        if (currentIndex >= currentBatchLength) {
            currentIndex = -1;
            return MoveNext();
        }

        return true;
    }

    public void Reset()
    {
        listEnum = events.GetEnumerator();
        currentIndex = -1;
    }

    public ReplayEvent Current
    {
        get {
            return listEnum.Current[currentIndex];
        }
    }
}

public class ReplayEventPlayer {

    private BikeSound bikeSound;

    public Bike bike;

    public ReplayEventPlayer()
    {
        // The sound component is taken from the GameSoundManager singleton at construction, so
        // that manager must already exist.
        this.bikeSound = MonoSingleton<GameSoundManager>.instance.bikeSound;
    }

    public void PlayEvent(ReplayEvent replayEvent)
    {
        // bike must be assigned before the first event. Events for a bike without camera focus are
        // dropped silently.
        if (!bike.hasCameraFocus) {
            return;
        }

        float dialogDelay = 1;
        float dialogStrengthBooster = 1;

        var loudness = 0f;

        var whooshLoudness = 1f;
        var whooshPitch = 0f;

        whooshLoudness *= dialogDelay;
        dialogStrengthBooster *= dialogDelay;

        // Flip events, and any type not listed here, play nothing.
        switch(replayEvent.type) {
            case ReplayEventType.Jump:
                bikeSound.PlayJump(whooshLoudness, whooshPitch);
                break;
            case ReplayEventType.BikeImpact:
                bikeSound.PlayBikeImpact(replayEvent.strength, whooshLoudness, whooshPitch);
                break;
            case ReplayEventType.RiderArgh:
                bikeSound.PlayRiderArgh(dialogStrengthBooster, loudness);
                break;
            case ReplayEventType.BodyTorsoHit:
                bikeSound.PlayBodyTorsoHit(replayEvent.strength, dialogStrengthBooster, loudness);
                break;
            case ReplayEventType.BodyLimbHit:
                bikeSound.PlayBodyLimbHit(replayEvent.strength, dialogStrengthBooster, loudness);
                break;
            case ReplayEventType.WheelCrunch:
                bikeSound.PlayWheelCrunch(replayEvent.strength, whooshLoudness, whooshPitch);
                break;
            case ReplayEventType.StartsRocket:
                bikeSound.PlayRocket(whooshLoudness, whooshPitch);
                break;
            case ReplayEventType.Backflip:
                break;
            case ReplayEventType.Frontflip:
                break;
            case ReplayEventType.BackflipFailed:
            case ReplayEventType.FrontflipFailed:
                break;
        }
    }
}
