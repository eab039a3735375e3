/*
 * Time-interval types for presence data: Interval holds a From–To pair with overlap tests and
 * clipping, PositiveInterval rejects reversed bounds and can cut a range out of itself, and
 * PersonAndPresence pairs a person with that person's presence records.
 */
using System;
using System.Collections.Generic;
using CSBeHereEFModel;
using MilaLio.Utils;



namespace MilaLio.Data
{
    public class Interval : IInterval
    {
        public Interval(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }

        public Interval(DateTime date) : this(date, date) { }

        public DateTime From { get; set; }

        public DateTime To { get; set; }

        /// <summary>
        /// Reversed bounds give zero rather than a negative span.
        /// </summary>
        public TimeSpan Length => To > From ? To - From : TimeSpan.Zero;

        public bool IsNegative => To < From;

        public Interval AddDays(double value) => new Interval(From.AddDays(value), To.AddDays(value));

        /// <summary>
        /// Comparisons are strict, so intervals that only touch, such as 8–12 and 12–16, do not
        /// intersect.
        /// </summary>
        public bool IsIntersecting(Interval other) => From < other.To && other.From < To;

        public bool IsIntersecting(DateTime from, DateTime to) => From < to && from < To;

        /// <summary>
        /// When the two don't overlap, the result has To before From, so its IsNegative is true.
        /// </summary>
        public Interval Intersect(Interval other) => new Interval(From > other.From ? From : other.From, To < other.To ? To : other.To);

        /// <summary>
        /// Clips this interval into [from, to]; if it lies wholly outside, the result collapses to
        /// a zero-length interval at the nearer bound, e.g. 6–7 clipped to 8–17 gives 8–8.
        /// </summary>
        public Interval Intersect(DateTime from, DateTime to)
        {
            DateTime start;
            if (From < from)
            {
                if (To < from)
                    return new Interval(from, from);
                start = from;
            }
            else
                start = From;

            DateTime end;
            if (To > to)
            {
                if (From > to)
                    return new Interval(to, to);
                end = to;
            }
            else
                end = To;

            return new Interval(start, end);
        }
    }


    public class PositiveInterval : Interval
    {
        public PositiveInterval(DateTime from, DateTime to) : base(from, to)
        {
            if (to < from) throw new ArgumentException();
        }

        /// <summary>
        /// Yields zero, one or two pieces of this interval lying outside [from, to]: 8–17 except
        /// 12–13 gives 8–12 and 13–17, while a range merely touching a bound leaves this interval
        /// whole.
        /// </summary>
        public IEnumerable<PositiveInterval> Except(DateTime from, DateTime to)
        {
            if (to < from) throw new ArgumentException();
            
            if (from >= To || to <= From)
                yield return this;
            else
            {
                if (from > From)
                    yield return new PositiveInterval(this.From, from);
                if (to < To)
                    yield return new PositiveInterval(to, To);
            }
        }
    }

    public class PersonAndPresence
    {
        public person Person { get; set; }
        public List<PersonPresence> Presence { get; set; }
    }
}
