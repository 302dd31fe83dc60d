/*
 * Tests that run JobLoader, RipFileService and ImageScaler against the local API on port 5180,
 * which the shared Servers fixture of the "servers" collection starts. Two tests start FaultyApi
 * on port 5183 and point the apiEndpoint appSetting at it through Servers.Set. They restore the
 * setting in finally, so tests that run later reach port 5180 again. ImageScaler's private scale
 * method is reached by reflection.
 */
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using IxnoVan;
using IxnoVan.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time, which keeps the apiEndpoint changes of one
    /// test from reaching another.
    /// </summary>
    [Collection("servers")]
    public class IxnoVanTests
    {
        // I3: the job the window loads for a scanned barcode.
        [Fact]
        public void FetchJobGivesTheJobToLoad()
        {
            var loader = new JobLoader();
            var job = loader.FetchJob("1001");

            Assert.Equal("1001", job.job_number);
            Assert.Equal("1001_TEE_front.png", job.file_name);
            Assert.Equal("1001_TEE_front", job.job_name);
            Assert.Equal("TEE_Front_Black_1_0_0.png", job.kornit_file_name);
            Assert.Equal("http://127.0.0.1:5180/files/art/1001_front.png?v=2", job.artwork_file_path);
            Assert.Equal("http://127.0.0.1:5180/files/thumbs/1001.png", job.thumbnail_file_path);
            // An unknown job number yields null rather than an exception.
            Assert.Null(loader.FetchJob("9999"));
        }

        // I4: the pre-RIP check downloads every RIP file of the job.
        [Fact]
        public async Task DownloadAllRipFilesSavesEachFile()
        {
            string folder = Servers.NewFolder();
            var service = new RipFileService();

            // The result is the count of files saved, and job 1002 lists two.
            Assert.Equal(2, await service.DownloadAllRipFiles(1002, folder));
            foreach (string name in new[] { "1002_back_white.prn", "1002_back_color.prn" })
            {
                // Comparing bytes with the seed copies checks that each download is written
                // unchanged.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Servers.SeedFiles, "rip", "1002", name)), File.ReadAllBytes(Path.Combine(folder, name)));
            }
            // Job 1001 lists no RIP files, so nothing is saved and the count is zero.
            Assert.Equal(0, await service.DownloadAllRipFiles(1001, folder));
        }

        // I5: a bulk order stock label gives its print groups.
        [Fact]
        public void FetchBulkOrderPrintGroupsGivesTheGroups()
        {
            var loader = new JobLoader();
            // On success the out message stays null.
            var bulk_order = loader.FetchBulkOrderPrintGroups("L5001", out string error_message);

            Assert.Null(error_message);
            Assert.Equal("L5001", bulk_order.order_stock_label_id);
            // Groups keep the API's order, so index 0 holds jobs 1003 and 1004.
            Assert.Equal(new[] { 1003, 1004 }, bulk_order.print_groups[0].job_ids);
            Assert.Equal(new[] { 1002 }, bulk_order.print_groups[1].job_ids);
            Assert.Equal("http://127.0.0.1:5180/files/art/L5001_front.png", bulk_order.print_groups[0].artwork_file_path);

            Assert.Null(loader.FetchBulkOrderPrintGroups("L9999", out error_message));
            Assert.Equal("Order stock label L9999 was not found.", error_message);
        }

        /// <summary>
        /// FaultyApi answers the bulk order route with a 404 whose body has no message, so the
        /// loader must supply its own text naming the label.
        /// </summary>
        [Fact]
        public void FetchBulkOrderPrintGroupsFallsBackToItsOwnMessage()
        {
            var api = new FaultyApi();
            api.Start(5183);
            // Set saves the config file and reloads appSettings, so a new JobLoader reads this
            // endpoint.
            Servers.Set("apiEndpoint", "http://127.0.0.1:5183/");
            try
            {
                Assert.Null(new JobLoader().FetchBulkOrderPrintGroups("L5001", out string error_message));
                Assert.Equal("Order stock label L5001 could not be loaded from Ralratia.", error_message);
            }
            finally
            {
                // Restoring in finally also runs when an assert fails, so later tests do not call
                // the closed port.
                Servers.Set("apiEndpoint", "http://127.0.0.1:5180/");
                api.Stop();
            }
        }

        [Fact]
        public async Task DownloadAllRipFilesSkipsANameOutsideTheFolder()
        {
            // Only the parent is created here, so the passing test shows the service creates the
            // "job" folder itself.
            string folder = Path.Combine(Servers.NewFolder(), "job");
            var api = new FaultyApi();
            api.Start(5183);
            Servers.Set("apiEndpoint", "http://127.0.0.1:5183/");
            try
            {
                // Of the two listed names only inside.prn is saved, which gives a count of 1.
                Assert.Equal(1, await new RipFileService().DownloadAllRipFiles(1002, folder));
                Assert.True(File.Exists(Path.Combine(folder, "inside.prn")));
                // "../escape.prn" would land in the parent folder that NewFolder made.
                Assert.False(File.Exists(Path.Combine(folder, "..", "escape.prn")));
            }
            finally
            {
                Servers.Set("apiEndpoint", "http://127.0.0.1:5180/");
                api.Stop();
            }
        }

        [Fact]
        public void ImageScalerFitsTheSideWithTheSmallerRatio()
        {
            // 22 x 25 inches on the 14 x 16 adult area: the width governs, 14 / 22.
            var scale = typeof(ImageScaler).GetMethod("GetScaleMultiplier", BindingFlags.NonPublic | BindingFlags.Instance);
            // Width ratio 14 / 22 ≈ 0.636 is below height ratio 16 / 25 = 0.64, so the smaller one
            // wins.
            Assert.Equal(14.0 / 22, (double)scale.Invoke(new ImageScaler(), new object[] { 22.0, 25.0 }));
        }

        /// <summary>
        /// An API that lists one RIP file inside the folder and one that climbs out of it, and
        /// answers every other route with a 404 whose body has no message.
        /// </summary>
        private class FaultyApi : Stubs.StubServer
        {
            protected override void Handle(HttpListenerContext context)
            {
                // Both listed entries download this real file from the main server, so a missing
                // file can only come from the name check.
                string file = "http://127.0.0.1:5180/files/rip/1002/1002_back_white.prn";
                // AbsolutePath leaves out the query string, so the route matches whatever
                // parameters are sent.
                if (context.Request.Url.AbsolutePath.EndsWith("/job_rip_files_on_s3"))
                {
                    Reply(context, 200, "{\"job_id\":1002,\"files\":[{\"filename\":\"../escape.prn\",\"presigned_url\":\"" + file + "\"},{\"filename\":\"inside.prn\",\"presigned_url\":\"" + file + "\"}]}", "application/json");
                    return;
                }
                Reply(context, 404, "{}", "application/json");
            }
        }
    }
}
