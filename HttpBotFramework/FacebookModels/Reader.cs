using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HttpBotFramework.FacebookModels
{
    /// <summary>
    /// Reads a list one page at a time. Each page gives its items and the URL of the next page;
    /// FinishedAll turns true once a page gives none.
    /// </summary>
    public class Reader<T>
    {
        Func<string, Task<Tuple<IEnumerable<T>, string>>> _ReadPageAsync;
        string _NextUrl;

        /// <summary>
        /// A null firstUrl makes a reader of an empty list.
        /// </summary>
        internal Reader(string firstUrl, Func<string, Task<Tuple<IEnumerable<T>, string>>> readPageAsync)
        {
            _NextUrl = firstUrl;
            _ReadPageAsync = readPageAsync;
        }

        public bool FinishedAll { get { return _NextUrl == null; } }

        public async Task<IEnumerable<T>> GetNextAsync()
        {
            if (FinishedAll)
            {
                return new T[0];
            }
            var page = await _ReadPageAsync(_NextUrl);
            _NextUrl = page.Item2;
            return page.Item1;
        }
    }
}
