/*
 * Buffers region updates for an image pyramid and passes them on in the order they were added,
 * 4096 at a time once the buffer fills. Flush applies whatever is left and then saves the pyramid,
 * so it belongs after the last Add.
 */
using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace ImageProcessing
{
    /// <summary>
    /// Queues updates of a pyramid's regions and applies them in batches.
    /// </summary>
    public class UpdateQueue<T>
    {
        private const int BatchSize = 4096;

        private readonly IImagePyramid<T> _pyramid;
        private readonly List<KeyValuePair<IImageRegion, T>> _pending = new List<KeyValuePair<IImageRegion, T>>();

        private UpdateQueue(IImagePyramid<T> pyramid)
        {
            _pyramid = pyramid;
        }

        public static UpdateQueue<T> Create(IImagePyramid<T> pyramid)
        {
            return new UpdateQueue<T>(pyramid);
        }

        public void Add(IImageRegion region, T value)
        {
            _pending.Add(new KeyValuePair<IImageRegion, T>(region, value));
            // The 4096th Add applies all 4096 queued updates and empties the list.
            if (_pending.Count >= BatchSize)
            {
                ApplyPending();
            }
        }

        /// <summary>
        /// Applies the updates still queued and writes the pyramid.
        /// </summary>
        public void Flush()
        {
            ApplyPending();
            _pyramid.Save();
        }

        private void ApplyPending()
        {
            foreach (var update in _pending)
            {
                _pyramid.Update(update.Key, update.Value);
            }

            _pending.Clear();
        }
    }
}
