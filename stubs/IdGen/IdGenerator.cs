// Stand-in for the IdGen library (not served here): snowflake ids of 41 bits of milliseconds, 10 bits
// of generator id and 12 bits of sequence, and the option types that the plug-in names.
using System;

namespace IdGen
{
    public class IdGenerator
    {
        private static readonly DateTimeOffset Epoch = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
        private readonly long _generatorId;
        private readonly object _lock = new();
        private long _lastTick = -1;
        private long _sequence;

        public IdGenerator(int generatorId) => _generatorId = generatorId & 0x3FF;

        public long CreateId()
        {
            lock (_lock)
            {
                var tick = Math.Max(_lastTick, (long)(DateTimeOffset.UtcNow - Epoch).TotalMilliseconds);
                if (tick == _lastTick && ++_sequence > 0xFFF)
                {
                    // The sequence of this millisecond is spent: take the next one.
                    tick++;
                    _sequence = 0;
                }
                else if (tick != _lastTick)
                {
                    _sequence = 0;
                }

                _lastTick = tick;
                return (tick << 22) | (_generatorId << 12) | _sequence;
            }
        }
    }

    public enum SequenceOverflowStrategy { Throw, SpinWait }

    public class IdStructure
    {
        public IdStructure(byte timestampBits, byte generatorIdBits, byte sequenceBits) { }
    }

    public class DefaultTimeSource
    {
        public DefaultTimeSource(DateTimeOffset epoch, TimeSpan tickDuration) { }
    }

    public class IdGeneratorOptions
    {
        public IdGeneratorOptions(IdStructure idStructure, DefaultTimeSource timeSource, SequenceOverflowStrategy sequenceOverflowStrategy) { }
    }
}
