/*
 * Splits elapsed exam time across questions by charging each gap between marks to the question
 * being marked. Any time left at the finish goes to the first blank question. Times are whole
 * seconds from a shared start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Library.Services
{
    // 모의고사 풀이 시간 측정기.
    public sealed class MockSolveClock
    {
        private readonly Dictionary<long, int> _sec = new Dictionary<long, int>();
        private int _lastAt;
        private long _lastQuestion;

        public void Mark(long questionId, int nowSec)
        {
            // Time before the first mark counts from zero, and an earlier nowSec adds nothing. For
            // example, marks at 30 and 45 give 30 and 15 seconds.
            int rest = Math.Max(0, nowSec - _lastAt);
            _sec[questionId] = SecondsOf(questionId) + rest;
            _lastAt = Math.Max(_lastAt, nowSec);
            _lastQuestion = questionId;
        }

        public IReadOnlyDictionary<long, int> Finish(int nowSec, IReadOnlyList<long> order, Func<long, bool> isBlank)
        {
            int rest = Math.Max(0, nowSec - _lastAt);
            if (rest > 0 && order.Count > 0)
            {
                long tail = order.FirstOrDefault(isBlank);
                // Zero means no blank question was found. The rest then goes to the last marked
                // question, or to the last in order if none was marked.
                if (tail == 0) tail = _lastQuestion != 0 ? _lastQuestion : order[order.Count - 1];
                _sec[tail] = SecondsOf(tail) + rest;
                _lastAt = nowSec;
            }

            return order.ToDictionary(q => q, SecondsOf);
        }

        public int SecondsOf(long questionId) => _sec.TryGetValue(questionId, out int sec) ? sec : 0;
    }
}
