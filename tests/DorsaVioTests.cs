using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using DorsaVio;
using Models;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so a test that changes a shared
    /// setting cannot race another test that reads it.
    /// </summary>
    [Collection("servers")]
    public class DorsaVioTests
    {
        private readonly Servers servers;

        public DorsaVioTests(Servers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Takes the text of every FILE element at any depth, in document order, so a layout can be
        /// compared with an ordered array of sheet file names.
        /// </summary>
        private static string[] Files(XmlDocument layout)
        {
            return layout.SelectNodes("//FILE").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        // D3: the variant picker's choice is saved and sent with the gang sheet fetch.
        [Fact]
        public void VariantTypeIsSavedAndFiltersTheGangSheets()
        {
            // The configured types are expected to be exactly standard and then glitter; glitter
            // is the one this test selects.
            Assert.Equal(new[] { "standard", "glitter" }, ConfigurationService.EnabledVariantTypes().Select(v => v.Value));
            ConfigurationService.VariantType = "glitter";
            try
            {
                // The value is read back after Servers.Reload, so it is expected to outlast that
                // call and not only be held in memory.
                Servers.Reload();
                Assert.Equal("glitter", ConfigurationService.VariantType);
                // Of batch 301's sheets only 2102.png is expected with glitter, so the variant
                // type must reach the API, which drops sheets of any other variant_type.
                var queue = new JobLoader().FetchGangSheets("print_batches/301", 17, ConfigurationService.VariantType);
                Assert.Equal(new[] { "2102.png" }, queue.Select(s => s.filename));
            }
            finally
            {
                // An empty type is what the API treats as no filter, so later tests again see
                // every sheet of a batch.
                ConfigurationService.VariantType = "";
                Servers.Reload();
            }
        }

        // D4: batch, order and job loads, the first cycle's files, and the layout route for each.
        [Fact]
        public void LoadFetchesSheetsAndTheirLayout()
        {
            var loader = new JobLoader();
            var next_batch = loader.GetCurrentBatch(17);
            Assert.Equal(301, next_batch.id);
            var batch_sheets = loader.FetchGangSheets("print_batches/301", 17);
            Assert.Equal(new[] { "2101.png", "2102.png", "2103.png" }, Files(loader.FetchWasatchData(batch_sheets, "batch", false, 17, next_batch)));

            var multi_print = loader.GetCurrentBatch(17, "302");
            var multi_sheets = loader.FetchGangSheets("print_batches/302", 17);
            var cycle = PrintCycleService.CurrentCycleSheets(multi_sheets, "batch", false, multi_print.print_type);
            Assert.Equal(new[] { "2201_1.png", "2201_2.png", "2201_3.png" }, cycle.Select(s => s.filename));
            // For multi-print batch 302 the layout is expected to list the same three sheets as
            // the current cycle, not a later cycle's sheets.
            Assert.Equal(new[] { "2201_1.png", "2201_2.png", "2201_3.png" }, Files(loader.FetchWasatchData(multi_sheets, "batch", false, 17, multi_print)));

            var order_sheets = loader.FetchGangSheets("print_orders/601", 17);
            Assert.Equal(new[] { "2101.png", "2102.png" }, Files(loader.FetchWasatchData(order_sheets, "order", true, 17)));

            var job_sheets = loader.FetchGangSheets("print_jobs/2103", 17);
            Assert.Equal(new[] { "2103.png" }, Files(loader.FetchWasatchData(job_sheets, "job", false, 17)));
            // An unknown job gives null rather than an empty queue; the API answers 404 when no
            // sheet matches.
            Assert.Null(loader.FetchGangSheets("print_jobs/9999", 17));
        }

        // D5: a chunked job printed cycle by cycle, and the layout height reported.
        [Fact]
        public void CyclesWalkAChunkedJobAndReportItsHeight()
        {
            var loader = new JobLoader();
            var queue = loader.FetchGangSheets("print_jobs/2201", 17);
            // Job 2201 is expected to give two cycles, of three sheets and then one; each pass
            // records the current cycle's size and drops that cycle. If WithoutCycle ever left the
            // queue unchanged, this loop would not end.
            Assert.Equal(2, PrintCycleService.TotalCycles(queue, "job", false, null));
            var cycles = new List<int>();
            while (queue.Count > 0)
            {
                cycles.Add(PrintCycleService.CurrentCycleSheets(queue, "job", false, null).Count);
                queue = PrintCycleService.WithoutCycle(queue, queue.First(), "job", false, null);
            }
            Assert.Equal(new[] { 3, 1 }, cycles);

            // With a job id the length is recorded under print_jobs/2201 and order 603 gets
            // nothing; without a job id it goes under print_orders/604. The double 8 is expected
            // as "8" and 12.5 as "12.5".
            loader.PutOrderHeightInRalratia(12.5, 17, 603, 2201);
            loader.PutOrderHeightInRalratia(8, 17, 604);
            Assert.Equal("12.5", servers.Api.ChunkLengths["print_jobs/2201"]);
            Assert.Equal("8", servers.Api.ChunkLengths["print_orders/604"]);
            Assert.False(servers.Api.ChunkLengths.ContainsKey("print_orders/603"));
        }

        // D8: cut files are moved, uploaded or deleted by the watcher.
        [Fact]
        public void BulkFileWatcherMovesUploadsAndDeletes()
        {
            string cut = Servers.NewFolder();
            string hot = Servers.NewFolder();
            var s3 = new RefusingS3();
            // This is a second bucket that refuses every request; 5182 is the endpoint the test
            // points back to afterwards.
            s3.Start(5184);
            Servers.Set("cutFileOutPath", cut);
            Servers.Set("printerHotFolderPath", hot);
            try
            {
                // Five files are expected to reach the hot folder, including upper.PNG, so the
                // extension match ignores case. sheet.tmp must leave the cut folder without
                // reaching the hot folder, so it is deleted.
                foreach (string name in new[] { "sheet.plt", "sheet.png", "sheet.xml", "sheet.pdf", "sheet.tmp", "upper.PNG" })
                {
                    File.WriteAllText(Path.Combine(cut, name), name);
                }
                new BulkFileWatcher().Start();
                WaitUntilEmpty(cut);
                Assert.Equal(new[] { "sheet.pdf", "sheet.plt", "sheet.png", "sheet.xml", "upper.PNG" }, Directory.GetFiles(hot).Select(Path.GetFileName).OrderBy(n => n));

                // With aws storage, the number after the prefix (2101 in prefix-2101_sheet.plt) is
                // expected as a folder under cut-files/out/rip-01. The bytes, which include CR, LF
                // and a value above 127, must arrive unchanged.
                Servers.Set("storageLocation", "aws");
                byte[] bytes = { 0, 1, 2, 250, 13, 10, 99 };
                File.WriteAllBytes(Path.Combine(cut, "prefix-2101_sheet.plt"), bytes);
                WaitUntilEmpty(cut);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Servers.S3Folder, "cut-files", "out", "rip-01", "2101", "prefix-2101_sheet.plt")));

                // A refused upload leaves the file, and a later check uploads it.
                string retried = "prefix-2102_" + Guid.NewGuid().ToString("N") + ".plt";
                // The endpoint stays on the refusing server only until it has counted one request.
                // Switching back then lets a later attempt by the watcher succeed, and
                // WaitUntilEmpty waits for that.
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5184");
                File.WriteAllBytes(Path.Combine(cut, retried), bytes);
                // Waits at most 100 × 100 ms, about 10 s, for the first refused request.
                for (int tries = 0; tries < 100 && s3.Requests == 0; tries++)
                {
                    Thread.Sleep(100);
                }
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5182");
                WaitUntilEmpty(cut);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Servers.S3Folder, "cut-files", "out", "rip-01", "2102", retried)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5182");
                s3.Stop();
                Servers.Set("storageLocation", "local");
            }
        }

        private static void WaitUntilEmpty(string folder)
        {
            // Polls every 100 ms up to 100 times, so a slow watcher fails the assertion after
            // about 10 s instead of hanging the test.
            for (int tries = 0; tries < 100 && Directory.GetFiles(folder).Length > 0; tries++)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async System.Threading.Tasks.Task FileUploaderSkipsANameWithoutAJobIdAndKeepsAFileItCouldNotUpload()
        {
            // abc is not a number, so the file is expected to stay in place and no abc folder is
            // expected in the bucket.
            string file = Path.Combine(Servers.NewFolder(), "prefix-abc_sheet.plt");
            File.WriteAllText(file, "cut");

            await new FileUploader().StartUpload(file);

            Assert.True(File.Exists(file));
            Assert.False(Directory.Exists(Path.Combine(Servers.S3Folder, "cut-files", "out", "rip-01", "abc")));

            string refused = Path.Combine(Path.GetDirectoryName(file), "prefix-2103_sheet.plt");
            File.WriteAllText(refused, "cut");
            var s3 = new RefusingS3();
            s3.Start(5184);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5184");
            try
            {
                // A 403 from the bucket is expected to surface as an exception, and the local file
                // must remain so it can be sent again.
                await Assert.ThrowsAnyAsync<Exception>(() => new FileUploader().StartUpload(refused));
                Assert.True(File.Exists(refused));
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5182");
                s3.Stop();
            }
        }

        /// <summary>
        /// A bucket that refuses every request, as S3 does for credentials it does not accept.
        /// </summary>
        private class RefusingS3 : Stubs.StubServer
        {
            /// <summary>
            /// Counts the requests that reached this server, so a test can wait until an upload
            /// attempt has been refused.
            /// </summary>
            public int Requests;

            protected override void Handle(HttpListenerContext context)
            {
                Requests++;
                Reply(context, 403, "<Error><Code>AccessDenied</Code><Message>Access Denied</Message></Error>", "application/xml");
            }
        }

        [Fact]
        public void PrintCycleServiceGroupsByOrderJobAndChunk()
        {
            var queue = new Queue<GangSheet>(new[]
            {
                new GangSheet { order_id = 1, job_id = 10, chunk = 1, chunk_count = 2 },
                new GangSheet { order_id = 1, job_id = 11, chunk = 1, chunk_count = 2 },
                new GangSheet { order_id = 2, job_id = 20, chunk = 1 },
                new GangSheet { order_id = 1, job_id = 10, chunk = 2, chunk_count = 2 },
            });

            // With the order flag, the first single-print cycle is expected to hold two sheets, as
            // many as order 1 has in chunk 1 (jobs 10 and 11).
            Assert.Equal(2, PrintCycleService.CurrentCycleSheets(queue, "batch", true, "single_print").Count);
            Assert.Equal(3, PrintCycleService.TotalCycles(queue, "order", false, null));
            Assert.Single(PrintCycleService.CurrentCycleSheets(queue, "batch", false, "multi_print"));
            Assert.Equal(4, PrintCycleService.TotalCycles(queue, "job", false, null));
            // Without the flag, a single-print batch cycle is expected to take all three chunk-1
            // sheets and leave only job 10's chunk 2. That gives two cycles, and WithoutCycle
            // keeps just chunk 2.
            Assert.Equal(3, PrintCycleService.CurrentCycleSheets(queue, "batch", false, "single_print").Count);
            Assert.Equal(2, PrintCycleService.TotalCycles(queue, "batch", false, "single_print"));
            Assert.Equal(new[] { 2 }, PrintCycleService.WithoutCycle(queue, queue.First(), "batch", false, "single_print").Select(g => g.chunk));
            // Expected true, since some sheets carry a chunk_count of 2.
            Assert.True(PrintCycleService.IsChunked(queue));
        }

        [Fact]
        public void ParseVariantTypesKeepsNamedEntriesAndFallsBackToLegacy()
        {
            var parsed = ConfigurationService.ParseVariantTypes(XDocument.Parse(
                "<configuration><variantTypes>" +
                "<add name='Standard' value=' standard ' />" +
                "<add name=' ' value='blank' />" +
                "<add name='Glitter' value='glitter' enabled='no' />" +
                "<add name='Neon' value='neon' enabled=' FALSE ' />" +
                "</variantTypes></configuration>"));
            // The entry with a blank name is dropped and ' standard ' is trimmed. 'no' still
            // counts as enabled while ' FALSE ' does not, so only false, whatever its case and
            // spaces, disables an entry.
            Assert.Equal(new[] { "standard", "glitter", "neon" }, parsed.Select(v => v.Value));
            Assert.Equal(new[] { true, true, false }, parsed.Select(v => v.Enabled));

            // Reflection replaces the private static cache with only the disabled entry, so no
            // type is enabled and a single Legacy entry with an empty value is expected. The
            // finally block puts the old cache back for other tests.
            var cache = typeof(ConfigurationService).GetField("_variantTypes", BindingFlags.NonPublic | BindingFlags.Static);
            var cached = cache.GetValue(null);
            cache.SetValue(null, parsed.Where(v => !v.Enabled).ToArray());
            try
            {
                var legacy = Assert.Single(ConfigurationService.EnabledVariantTypes());
                Assert.Equal("Legacy", legacy.Display);
                Assert.Equal("", legacy.Value);
            }
            finally
            {
                cache.SetValue(null, cached);
            }
        }
    }
}
