/*
 * These tests check that DisableConflicts refuses bad input with a fixed error string and reports
 * no changed adapters. A deadline in the past or too far ahead gives the timeout code. An empty
 * list, seventeen IDs, an ID without hyphens or the all-zero GUID gives the invalidTarget code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ArkTun.Tests
{
    public class ConflictAdapterTests
    {
        public static IEnumerable<object[]> Refusals()
        {
            // One hyphenated ("D" format) ID, so in the first two rows only the deadline can be at
            // fault.
            var id = Guid.NewGuid().ToString("D");
            yield return new object[] { new[] { id }, -1000L, "ERROR|CONFLICT_TUN|timeout||" };
            // A deadline 16 s ahead is refused just like a past one, while the 5000 ms rows below
            // reach the target checks.
            yield return new object[] { new[] { id }, 16000L, "ERROR|CONFLICT_TUN|timeout||" };
            yield return new object[] { new string[0], 5000L, "ERROR|CONFLICT_TUN|invalidTarget||" };
            yield return new object[] { Enumerable.Range(0, 17).Select(i => Guid.NewGuid().ToString("D")).ToArray(),
                5000L, "ERROR|CONFLICT_TUN|invalidTarget||" };
            // The "N" format gives 32 hex digits with no hyphens, so the ID is refused on shape
            // alone.
            yield return new object[] { new[] { Guid.NewGuid().ToString("N") }, 5000L, "ERROR|CONFLICT_TUN|invalidTarget||" };
            yield return new object[] { new[] { Guid.Empty.ToString("D") }, 5000L, "ERROR|CONFLICT_TUN|invalidTarget||" };
        }

        [Theory]
        [MemberData(nameof(Refusals))]
        public void DisableConflictsRefusesBeforeTouchingAdapters(string[] ids, long deadlineOffset, string expected)
        {
            List<ArkTunNativeAdapters.DisabledAdapter> changed;
            // The deadline is absolute Unix milliseconds, taken from the clock at run time so each
            // offset stays relative to now.
            var deadline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + deadlineOffset;
            Assert.Equal(expected, ArkTunNativeAdapters.DisableConflicts(ids, deadline, true, out changed));
            // An empty list shows the refusal came before any adapter was disabled.
            Assert.Empty(changed);
        }
    }
}
