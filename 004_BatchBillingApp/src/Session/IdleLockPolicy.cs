using System;

namespace BatchBilling.App.Session
{
    // The decision behind the idle lock, pure so the rule can be specified without a
    // window, a timer, or the database. The screen's one-second tick asks ShouldLock.
    //
    // The question is RELATIVE, not absolute: "has it been idle for X", and on the
    // stroke of X the session locks. As for direction: a clock moved BACK before the
    // last touch locks the session as well.

    public sealed class IdleLockPolicy
    {
        public static readonly TimeSpan DefaultIdleBefore = TimeSpan.FromMinutes(15);

        private DateTimeOffset _lastTouched;

        public IdleLockPolicy(DateTimeOffset now, TimeSpan? idleBefore = null)
        {
            var idle = idleBefore ?? DefaultIdleBefore;
            // Zero or negative spans fall back to the default so the session can never lock on
            // every tick.
            IdleBefore = idle > TimeSpan.Zero ? idle : DefaultIdleBefore;
            _lastTouched = now;
        }

        public TimeSpan IdleBefore { get; }
        public DateTimeOffset LastTouched => _lastTouched;
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Busywork must not be confused with sitting at the desk -- the caller decides what
        /// counts as activity. Ignored once locked: the only way back is leaving AND returning.
        /// </summary>
        public void Touched(DateTimeOffset now)
        {
            if (IsLocked)
            {
                return;
            }
            _lastTouched = now;
        }

        public bool ShouldLock(DateTimeOffset now)
        {
            // Already locked means nothing new to lock, so the tick does not lock twice.
            if (IsLocked)
            {
                return false;
            }
            // A clock that reads earlier than the last touch locks straight away rather than
            // waiting for the gap to become positive.
            if (now < _lastTouched)
            {
                return true;
            }
            // The boundary locks: with the 15-minute default, exactly 15:00 idle returns true.
            return now - _lastTouched >= IdleBefore;
        }

        /// <summary>
        /// The countdown, floored at zero. A ticking clock that reads "-0:0:01" after the
        /// lock lands reads as a fault in a window about not losing the work.
        /// </summary>
        public TimeSpan Remaining(DateTimeOffset now)
        {
            if (IsLocked || now < _lastTouched)
            {
                return TimeSpan.Zero;
            }
            // For example 15 minutes idle-before and 9:30 since the touch leaves 5:30.
            var left = IdleBefore - (now - _lastTouched);
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        public void MarkLocked()
        {
            IsLocked = true;
        }

        /// <summary>The clock restarts from the return, not from whenever the countdown began.</summary>
        public void MarkUnlocked(DateTimeOffset now)
        {
            IsLocked = false;
            _lastTouched = now;
        }
    }
}
