/*
 * Keeps each store's camera list and each camera's latest JPEG frame in memory, in two concurrent
 * dictionaries keyed by store and by store plus camera id. SetRegistry and SetFrame write, while
 * GetRegistry and GetFrame read. SetFrame does not consult the registry. Frames older than the
 * staleness window are dropped lazily, when a read finds them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LandeVio.Domain;

namespace LandeVio.Application.Mobile
{
    public sealed class CameraRelayStore(Func<DateTimeOffset>? clock = null)
    {
        public const int MaxCamerasPerStore = 40;
        /// <summary>
        /// 2 MiB (2 × 1024 × 1024 bytes); SetFrame rejects anything larger.
        /// </summary>
        public const int MaxFrameBytes = 2097152;
        public static readonly TimeSpan FrameStaleness = TimeSpan.FromSeconds(60.0);
        /// <summary>
        /// An injected clock sets frame timestamps and ages; null falls back to current UTC time.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
        private readonly ConcurrentDictionary<Guid, IReadOnlyList<CameraRegistryEntry>> _registries = new ConcurrentDictionary<Guid, IReadOnlyList<CameraRegistryEntry>>();
        private readonly ConcurrentDictionary<(Guid StoreId, string CameraId), Frame> _frames = new ConcurrentDictionary<(Guid, string), Frame>();

        public void SetRegistry(Guid storeId, IReadOnlyList<CameraRegistryEntry> cameras)
        {
            ArgumentNullException.ThrowIfNull(cameras, "cameras");
            // Replaces any earlier list; more than 40 entries are cut to the first 40 in a new
            // list.
            _registries[storeId] = cameras.Count <= MaxCamerasPerStore ? cameras : cameras.Take(MaxCamerasPerStore).ToList();
        }

        public IReadOnlyList<CameraRegistryEntry> GetRegistry(Guid storeId)
        {
            if (!_registries.TryGetValue(storeId, out var value))
            {
                return Array.Empty<CameraRegistryEntry>();
            }

            return value;
        }

        public bool SetFrame(Guid storeId, string cameraId, byte[] jpeg)
        {
            if (string.IsNullOrWhiteSpace(cameraId) || jpeg == null || jpeg.Length == 0 || jpeg.Length > MaxFrameBytes)
            {
                return false;
            }

            (Guid, string) key = (storeId, cameraId);
            // Overwriting a known camera's frame is allowed even at the cap; a new camera is
            // refused once the store holds 40 frames.
            if (!_frames.ContainsKey(key) && CountFramesForStore(storeId) >= MaxCamerasPerStore)
            {
                return false;
            }

            _frames[key] = new Frame(jpeg, _clock());
            return true;
        }

        public (byte[] Bytes, double AgeSeconds)? GetFrame(Guid storeId, string cameraId)
        {
            if (!string.IsNullOrWhiteSpace(cameraId) && _frames.TryGetValue((storeId, cameraId), out var value))
            {
                TimeSpan age = _clock() - value.CapturedAtUtc;
                // A frame read 61 seconds after capture is removed and null returned; at exactly
                // 60 seconds it is still served.
                if (age > FrameStaleness)
                {
                    _frames.TryRemove((storeId, cameraId), out var _);
                    return null;
                }

                // Clamps a negative age, from a clock reading earlier than the capture time, to
                // zero.
                return (value.Bytes, Math.Max(0.0, age.TotalSeconds));
            }

            return null;
        }

        /// <summary>
        /// Scans every stored frame across all stores on each call.
        /// </summary>
        private int CountFramesForStore(Guid storeId)
        {
            int count = 0;
            foreach (KeyValuePair<(Guid StoreId, string CameraId), Frame> frame in _frames)
            {
                if (frame.Key.StoreId == storeId)
                {
                    count++;
                }
            }

            return count;
        }

        private sealed record Frame(byte[] Bytes, DateTimeOffset CapturedAtUtc);
    }
}
