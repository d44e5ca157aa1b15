/*
 * Checks that listing playback records while another thread keeps appending them never returns a
 * row twice: for 500 ms a long-running task appends matching records while this thread repeatedly
 * lists up to 200 and compares distinct Ids with the row count.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Tests.Core;

public sealed class BroadcastRecordServiceTests
{
    [Fact]
    public async Task ListingWhileRecordsAreAppended_ReturnsWholeDistinctRows()
    {
        var records = new BroadcastRecordService(new AppState(), () => { });
        var until = DateTime.UtcNow.AddMilliseconds(500);
        var appends = Task.Factory.StartNew(() =>
        {
            while (DateTime.UtcNow < until)
                records.Append(new BroadcastPlaybackRecord { TaskName = "早操", Result = "success" });
        }, TaskCreationOptions.LongRunning);

        while (DateTime.UtcNow < until)
        {
            var rows = records.List("all", "success", "早", 200);
            Assert.Equal(rows.Count, rows.Select(r => r.Id).Distinct().Count());
        }

        await appends;
    }
}
