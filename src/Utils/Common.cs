/*
 * Supplies a UTC clock with the sub-second part removed, behind an interface so that it can be
 * swapped, and a helper that splits a sequence into fixed-size batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// 时间来源
    /// </summary>
    public interface IDateTime
    {
        /// <summary>
        /// 截去毫秒的当前UTC时间
        /// </summary>
        DateTime UtcNowTrimed { get; }
    }

    /// <summary>
    /// 系统时钟
    /// </summary>
    public class DateTimeSystem : IDateTime
    {
        public DateTime UtcNowTrimed
        {
            get
            {
                var now = DateTime.UtcNow;
                // Subtracts the ticks beyond the last whole second: 12:00:05.7 has 7,000,000 spare
                // ticks and becomes 12:00:05.0.
                return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            }
        }
    }

    /// <summary>
    /// 列表扩展
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// 将列表按指定大小分批
        /// </summary>
        public static IEnumerable<T[]> Split<T>(this IEnumerable<T> source, int size)
        {
            // Chunk returns arrays of the given size with a shorter last one, so 2002 items in
            // batches of 1000 give 1000, 1000 and 2. A size below 1 throws
            // ArgumentOutOfRangeException.
            return source.Chunk(size);
        }
    }
}
