/*
 * Covers LogKeyCollection's folding of repeated key and message pairs, LogKeyService's dated
 * per-key files, the view model that mirrors an entry's repeats, and enum-to-level conversion. A
 * repeat within IntervalMs makes TryAdd return null, raises the first entry's Repeat, adds a child
 * and raises EntryRepeated. An interval of 0 never folds, -1 always folds, and MaxEntries keeps
 * only the newest entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Tools.CQ.LI.Controls;
using Tools.CQ.LI.Service;
using Tools.CQ.LI.ViewModels;
using Xunit;

namespace Tools.CQ.LI.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Warn matches a LogKeyLevel name and Running does not, which drives the two Convert
        /// cases.
        /// </summary>
        private enum StationState
        {
            Warn,
            Running
        }

        [Fact]
        public void SameKeyAndMessageFoldIntoLastEntry()
        {
            // A 60 s interval keeps the second call inside the window, so it folds into the first
            // entry.
            var logs = new LogKeyCollection { IntervalMs = 60000 };
            var added = new List<LogKeyEntry>();
            var repeated = new List<LogKeyEntry>();
            logs.EntryAdded += added.Add;
            logs.EntryRepeated += repeated.Add;

            var first = logs.TryAdd("Station", "start", LogKeyLevel.Warn);
            Assert.Null(logs.TryAdd("Station", "start", LogKeyLevel.Warn));

            // One repeat gives Repeat 1 and a single child. EntryAdded fired only for the first
            // call, and EntryRepeated reported that same entry.
            Assert.Equal(1, first.Repeat);
            Assert.Single(first.GetChildren());
            Assert.Equal(new[] { first }, added);
            Assert.Equal(new[] { first }, repeated);
            Assert.Single(logs);

            // -1：无论间隔多久都压缩
            var always = new LogKeyCollection { IntervalMs = -1 };
            var entry = always.TryAdd("Station", "start");
            Assert.Null(always.TryAdd("Station", "start"));
            Assert.Equal(1, entry.Repeat);
        }

        [Fact]
        public void OtherMessagesOrExpiredIntervalAddNewEntriesUpToMaxEntries()
        {
            // With interval 0 the identical message gets its own entry with a new Id. MaxEntries 3
            // then drops the oldest entry when the fourth is added.
            var logs = new LogKeyCollection { IntervalMs = 0, MaxEntries = 3 };

            var first = logs.TryAdd("Station", "start");
            var second = logs.TryAdd("Station", "start");
            var third = logs.TryAdd("Station", "stop");
            var fourth = logs.TryAdd("Other", "stop");

            Assert.NotNull(second);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(0, first.Repeat);
            Assert.Equal(new[] { second, third, fourth }, logs.ToArray());
        }

        [Fact]
        public void ServiceWritesDailyKeyFileAndRewritesRepeatedLine()
        {
            using (var root = new TempDirectory())
            {
                // Files go to root/yyyy/MM/dd/<key>.log, using the entry's timestamp.
                var service = LogKeyService.CreateOrGet("station-log", root.Path);
                service.IntervalMs = 60000;

                var entry = service.WriteLine("Station", "start", LogKeyLevel.Warn);
                service.WriteLine("Station", "start", LogKeyLevel.Warn);
                service.WriteLine("Station", "stop");

                string file = Path.Combine(root.Path, entry.Timestamp.ToString("yyyy"),
                    entry.Timestamp.ToString("MM"), entry.Timestamp.ToString("dd"), "Station.log");
                var lines = File.ReadAllLines(file);
                // The repeat rewrites the first line rather than appending one: two lines in all.
                // The first line reads time|number|Station|Warn|start [Repeat:2, Last:time]. The
                // stop line uses the default Info level.
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}\|\d+\|Station\|Warn\|start \[Repeat:2, Last:\d\d:\d\d:\d\d\.\d{3}\]$", lines[0]);
                Assert.EndsWith("|Station|Info|stop", lines[1]);

                // An empty key is rejected with ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => service.WriteLine("", "start"));

                // CreateOrGet with only the name returns the cached instance; after Dispose a new
                // instance is created. The last call disposes that one too, so later tests do not
                // reuse it.
                Assert.Same(service, LogKeyService.CreateOrGet("station-log"));
                service.Dispose();
                Assert.NotSame(service, LogKeyService.CreateOrGet("station-log", root.Path));
                LogKeyService.CreateOrGet("station-log").Dispose();
            }
        }

        [Fact]
        public void ParameterlessServiceWritesUnderDefaultLogRoot()
        {
            // DefaultLogRoot is static, so it is restored in finally to keep the temporary path
            // from leaking into other tests.
            string previous = LogKeyService.DefaultLogRoot;
            using (var root = new TempDirectory())
            {
                try
                {
                    LogKeyService.DefaultLogRoot = root.Path;
                    using (var service = new LogKeyService())
                    {
                        service.WriteLine("Station", "start");
                    }

                    Assert.Single(Directory.GetFiles(root.Path, "Station.log", SearchOption.AllDirectories));
                }
                finally
                {
                    LogKeyService.DefaultLogRoot = previous;
                }
            }
        }

        [Fact]
        public void EntryViewModelFollowsRepeats()
        {
            // IntervalMs -1 folds both later adds into this entry.
            var logs = new LogKeyCollection { IntervalMs = -1 };
            var entry = logs.TryAdd("Station", "start");
            var vm = new LogEntryViewModel(entry);
            // RepeatText is empty until a repeat occurs.
            Assert.Equal("", vm.RepeatText);
            Assert.Equal(entry.Timestamp.ToString("HH:mm:ss.fff"), vm.TimestampText);
            Assert.Empty(vm.Children);

            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            logs.TryAdd("Station", "start");
            logs.TryAdd("Station", "start");
            // The view model picks up repeats only when RefreshRepeat is called. Two repeats then
            // show as "×3", its children mirror the entry's children by Id, and PropertyChanged
            // reports RepeatText.
            vm.RefreshRepeat();

            Assert.Equal("×3", vm.RepeatText);
            Assert.Equal(entry.GetChildren().Select(c => c.Id), vm.Children.Select(c => c.Id));
            Assert.Contains(nameof(LogEntryViewModel.RepeatText), changed);
        }

        [Fact]
        public void EnumConvertsToMatchingLevelOrDefault()
        {
            // Convert maps by enum name and falls back to the given default when no level has that
            // name.
            Assert.Equal(LogKeyLevel.Warn, StationState.Warn.Convert());
            Assert.Equal(LogKeyLevel.Error, StationState.Running.Convert(LogKeyLevel.Error));
        }
    }
}
