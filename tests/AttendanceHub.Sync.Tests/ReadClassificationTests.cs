using System;
using System.Linq;
using AttendanceHub.Sync.Domain;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// The cursor-safety contract: a COM failure is NEVER returned as the same value as
/// a *legitimate* "no punches" total, and every failure kind is distinct.
/// </summary>
public class ReadClassificationTests
{
    [Fact]
    public void TrueEmpty_Is_Distinct_From_ReadFailure()
    {
        // The whole cursor-safety rule rests on these two being different values.
        Assert.NotEqual(AttendanceReadStatus.TrueNoRows, AttendanceReadStatus.ReadFailure);
        Assert.NotEqual(AttendanceReadStatus.Success, AttendanceReadStatus.TrueNoRows);
    }

    [Fact]
    public void All_Failure_Kinds_Are_Distinct()
    {
        var values = Enum.GetValues<AttendanceReadStatus>();
        // If two enum members shared an underlying value, Distinct would collapse them and the
        // count would drop.
        Assert.Equal(values.Length, values.Distinct().Count()); // every enum member unique
        Assert.Contains(AttendanceReadStatus.ProtocolError, values);
        Assert.Contains(AttendanceReadStatus.TransportError, values);
        Assert.Contains(AttendanceReadStatus.RowSetUnavailable, values);
    }
}
