/*
 * Hands out items of type T2 one at a time by paging lazily through a reader. The first call
 * builds the reader through the subclass's GetReaderAsync. Whenever the buffer is empty, the next
 * page is pulled from the reader, and items are then taken from the front of that page. Every step
 * reports progress text through the callback given to the constructor. The reader, buffer and both
 * counters belong to the instance and carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace ReplyAllCommentXCore
{
    internal abstract class Feed<T1, T2> where T1 : IFacebookModel
                                         where T2 : IFacebookModel
    {
        public delegate void StatusCallbackDelegate(string msg);

        private string _Description = "";
        private StatusCallbackDelegate _Callback = null;
        private Reader<T2> _Reader = null;
        private IList<T2> _Buffer;
        private int _PageNumber = 1;
        private int _T2Number = 1;

        public Feed(string description,
                    StatusCallbackDelegate callback)
        {
            _Description = description;
            _Callback = callback;
        }

        protected abstract string DescriptionOfT1 { get; }
        protected abstract string DescriptionOfT2 { get; }

        public string Description { get => _Description; }
        /// <summary>
        /// This is true only once the current page is drained and the reader has no more pages. It
        /// reads both the buffer and the reader, so it expects GetNextAsync to have created them
        /// first.
        /// </summary>
        public virtual bool FinishedAll { get => (_Buffer.Count == 0 && _Reader.FinishedAll); }
        protected StatusCallbackDelegate Callback { get => _Callback; }

        protected abstract Task<Reader<T2>> GetReaderAsync();

        public virtual async Task<T2> GetNextAsync()
        {
            if (_Buffer == null || _Buffer.Count == 0)
            {
                if (_Reader == null)
                {
                    _Callback($"loading {DescriptionOfT2} for {Description}");
                    _Reader = await GetReaderAsync();
                }

                // Once the reader reports it is done, this returns default without touching the
                // buffer, so every later call does the same.
                if (_Reader.FinishedAll) { return default(T2); }

                _Callback($"loading {DescriptionOfT2} page {_PageNumber}");
                _Buffer = (await _Reader.GetNextAsync()).ToList();
                ++_PageNumber;
                _Callback($"found {_Buffer.Count} {DescriptionOfT2}");
            }

            // An empty page ends only this call with default. The reader may still have pages, and
            // the next call will try to fetch another one.
            if (_Buffer.Count == 0)
            {
                return default(T2);
            }

            _Callback($"getting {DescriptionOfT2} #{_T2Number} for {Description}");

            // Items leave from the front, so they come out in the reader's order. The numbering
            // starts at 1 and counts across pages.
            var ret = _Buffer.First();
            _Buffer.RemoveAt(0);
            ++_T2Number;
            return ret;
        }
    }
}
