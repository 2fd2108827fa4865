/*
 * These tests run the built demo as a child process through DemoRun and check what it prints, in
 * order, against ordered substrings. They also check the files it leaves in the Waybill folder.
 * TriggeredRun sets up one run with Enter at the prompt, a configuration with one present and one
 * absent camera, and a scene whose first two trigger windows deliver a package and then a no-read.
 * xUnit builds that fixture once and shares it across every fact in TriggeredRunTests, so the
 * process runs only once for all of them. ShortRunTests start a separate run, with its own
 * temporary folder, in each fact.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BasicDemo.Tests
{
    /// <summary>One run with Enter at the prompt: five trigger windows over this scene.</summary>
    public class TriggeredRun : DemoRun
    {
        /// <summary>
        /// The two arrays differ in both length (8 and 6 bytes) and content, so the saved-file
        /// check can tell which waybill each saved file came from.
        /// </summary>
        public static readonly byte[] FirstWaybill = { 0xFF, 0xD8, 0x01, 0x02, 0x00, 0x03, 0xFF, 0xD9 };
        public static readonly byte[] SecondWaybill = { 0xFF, 0xD8, 0x04, 0x05, 0xFF, 0xD9 };
        // As long as the stand-in's code buffer, so it is stored with no terminating zero.
        public static readonly string FullBufferCode = new string('7', 64);

        public TriggeredRun()
        {
            File.WriteAllBytes(Path.Combine(Folder, "first.jpg"), FirstWaybill);
            File.WriteAllBytes(Path.Combine(Folder, "second.jpg"), SecondWaybill);
            // The scene has two Trigger entries, so windows 3 to 5 close with the queue empty and
            // deliver no package and no no-read. The absent camera is left out of the scene on
            // purpose, so that Start reports it offline.
            Run("\r", Config, $@"<MvLogisticsScene>
  <Camera SerialNumber=""CAM-PRESENT"" />
  <Trigger>
    <Package Length=""40"" Width=""30"" Height=""25"" Weight=""7"" PRM=""true"">
      <CodeList>
        <Code Text=""PKG-0001"" Type=""Code128"" Angle=""90"" Quality=""81"" />
        <Code Text=""{FullBufferCode}"" Type=""QrCode"" Angle=""45"" />
        <Waybill File=""first.jpg"" />
        <Ocr Text=""Row one"" />
        <Ocr Text=""Row two"" />
      </CodeList>
      <CodeList>
        <Waybill File=""second.jpg"" />
      </CodeList>
    </Package>
  </Trigger>
  <Trigger>
    <NoRead SerialNumber=""CAM-PRESENT"" Width=""640"" Height=""480"" />
  </Trigger>
</MvLogisticsScene>");
        }
    }

    /// <summary>
    /// Every fact here reads the Output and Folder of the single shared TriggeredRun, so none of
    /// them may change that state.
    /// </summary>
    public class TriggeredRunTests : IClassFixture<TriggeredRun>
    {
        private readonly TriggeredRun run;

        public TriggeredRunTests(TriggeredRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ListsCamerasAndRunsFromStartToStop()
        {
            // CAM-PRESENT shows online only because the scene lists it; CAM-ABSENT is in the
            // configuration alone.
            run.AssertLines(
                "MV_LGS_GetVersion_NET: V1.0.0.0",
                "MV_LGS_CreateHandle_NET succeed!",
                "MV_LGS_GetXmlCfgCamInfo_NET succeed! The number of camera is 2",
                "The camera type is [AreaScan]",
                "The camera serial number is [CAM-PRESENT]",
                "The camera online status is [True]",
                "The camera type is [LineScan]",
                "The camera serial number is [CAM-ABSENT]",
                "The camera online status is [False]",
                "MV_LGS_LoadDevCfg_NET succeed!",
                "MV_LGS_RegisterPackageCB_NET succeed!",
                "MV_LGS_RegisterExceptionCB_NET succeed!",
                "MV_LGS_RegisterNoReadImageCB_NET succeed!",
                "MV_LGS_RegisterTriggerInfoCB_NET succeed!",
                "MV_LGS_Start_NET succeed!",
                "MV_LGS_Stop_NET succeed!",
                "MV_LGS_DestroyHandle_NET succeed!",
                "Press enter to exit!");
        }

        [Fact]
        public void EachOfFiveTriggerWindowsBeginsAndStops()
        {
            run.AssertLines(Enumerable.Range(1, 5)
                .SelectMany(i => new[] { $"Trigger Info Index [{i}]", "Begin Trigger.", $"Trigger Info Index [{i}]", "Stop Trigger." })
                .Append("MV_LGS_Stop_NET succeed!").ToArray());
            Assert.DoesNotContain("Trigger Info Index [6]", run.Output);
        }

        [Fact]
        public void PackagePrintsCodesOcrRowsPrmVolumeAndWeight()
        {
            run.AssertLines(
                "Trigger Info Index [1]", "Stop Trigger.",
                "The number of package codelist is [2]",
                "The number of barcode is [2]",
                "The package trigger index is [1]",
                "Code [0] : [PKG-0001]",
                "The code type is [Code128]",
                "The code angle is [90]",
                "The code quality level is [81]",
                "Code [1] : [" + TriggeredRun.FullBufferCode + "]",
                "The code type is [QrCode]",
                "The code angle is [45]",
                "The code quality enable is [false]",
                "The number of waybill is [1]",
                "The number of ocr is [2]",
                "OCR [0] : [Row one]",
                "OCR [1] : [Row two]",
                "The number of barcode is 0",
                "The number of waybill is [1]",
                "The number of ocr is 0",
                "Can get PRMInfo!",
                "Get VolumeInfo: VolumeInfo Length[40] Width[30] Height[25] Volume[30000]",
                "Get WeightInfo: Weight[7]",
                "Trigger Info Index [2]");
        }

        [Fact]
        public void EveryWaybillOfThePackageIsSavedByteForByte()
        {
            // Two files are expected, one waybill from each code list of the package.
            // Assert.Contains compares the arrays by content.
            byte[][] saved = Directory.GetFiles(Path.Combine(run.Folder, "Waybill")).Select(File.ReadAllBytes).ToArray();
            Assert.Equal(2, saved.Length);
            Assert.Contains(TriggeredRun.FirstWaybill, saved);
            Assert.Contains(TriggeredRun.SecondWaybill, saved);
        }

        [Fact]
        public void NoReadPrintsImageSizeTriggerIndexAndSerial()
        {
            // The no-read carries trigger index 2 because it is delivered when the second window
            // closes.
            run.AssertLines(
                "Trigger Info Index [2]", "Stop Trigger.",
                "NoRead Image Width [640], Height [480]",
                "NoRead Image Trigger Index [2]",
                "NoRead Image Device SerialNum [CAM-PRESENT]",
                "Trigger Info Index [3]");
        }

        [Fact]
        public void AbsentCameraIsReportedOfflineAtStart()
        {
            // Offline exceptions are raised inside Start, so they come after the last registration
            // and before Start reports success.
            run.AssertLines(
                "MV_LGS_RegisterTriggerInfoCB_NET succeed!",
                "Exception ID [1]",
                "Exception Device Type [LineScan]",
                "Exception Device SerialNum [CAM-ABSENT]",
                "Exception Description [Camera is offline]",
                "MV_LGS_Start_NET succeed!");
            Assert.DoesNotContain("Exception Device SerialNum [CAM-PRESENT]", run.Output);
        }
    }

    public class ShortRunTests
    {
        [Fact]
        public void MissingConfigurationFailsBeforeStartAndDestroysTheHandle()
        {
            // With null no configuration is written into the new empty folder, so reading the
            // camera list fails. The run must then skip loading and starting but still destroy the
            // handle cleanly.
            using (DemoRun run = new DemoRun().Run("\r", null, "<MvLogisticsScene />"))
            {
                run.AssertLines(
                    "MV_LGS_CreateHandle_NET succeed!",
                    "MV_LGS_GetXmlCfgCamInfo_NET failed, error code:",
                    "Press enter to exit!");
                Assert.DoesNotContain("MV_LGS_LoadDevCfg_NET", run.Output);
                Assert.DoesNotContain("MV_LGS_Start_NET", run.Output);
                Assert.DoesNotContain("MV_LGS_DestroyHandle_NET failed", run.Output);
            }
        }

        [Fact]
        public void AnotherKeyStopsWithoutTriggering()
        {
            // Any key other than Enter stops without opening a window, so the queued no-read is
            // never delivered.
            using (DemoRun run = new DemoRun().Run("x", DemoRun.Config, "<MvLogisticsScene><Trigger><NoRead SerialNumber=\"CAM-PRESENT\" Width=\"1\" Height=\"1\" /></Trigger></MvLogisticsScene>"))
            {
                run.AssertLines("MV_LGS_Start_NET succeed!", "MV_LGS_Stop_NET succeed!", "MV_LGS_DestroyHandle_NET succeed!", "Press enter to exit!");
                Assert.DoesNotContain("Trigger Info", run.Output);
                Assert.DoesNotContain("NoRead Image", run.Output);
            }
        }
    }
}
