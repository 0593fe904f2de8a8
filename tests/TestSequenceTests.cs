/*
 * Runs the event-queue and stream test sequences through Host.Run, which the tests expect to
 * return non-null on success and null on failure. They check the saved images and the console
 * output.
 */
using System;
using System.IO;
using IxdaTec;
using WeldingCommon.Settings;
using Xunit;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class TestSequenceTests
    {
        [Fact]
        public void EventQueueRunSavesEveryRawAndResultImage()
        {
            var setting = Host.Setting<SequenceSetting>("Sequence");
            // A fresh temp folder means the 21 PNGs counted in each of Raw/OK and Result/OK come
            // only from this run.
            setting.VisionFolderName = Host.TempFolder("eventq");

            Assert.NotNull(Host.Run(SequenceIds.SeqEventQTest, null, 60000));
            Assert.Equal(21, Directory.GetFiles(Path.Combine(setting.VisionFolderName, "Raw", "OK"), "*.png").Length);
            Assert.Equal(21, Directory.GetFiles(Path.Combine(setting.VisionFolderName, "Result", "OK"), "*.png").Length);
        }

        [Fact]
        public void StreamRunDeliversThePublishedValueAndFailsWhenAnEndpointCannotActivate()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // The sequence reports its reply on the console. The synchronized writer accepts
            // writes from any thread, and the original writer is restored even if the run fails.
            Console.SetOut(TextWriter.Synchronized(output));
            try { Assert.NotNull(Host.Run(SequenceIds.SeqStreamTest)); }
            finally { Console.SetOut(console); }
            Assert.Contains("[SeqStreamTest] OnBroadcastTopic: Stream Reply Result : 1", output.ToString());

            // New endpoints: the new server cannot take the endpoint that the first one holds.
            Host.Setup.RegisterServices(Host.Env.ServiceRegistry);
            Assert.Null(Host.Run(SequenceIds.SeqStreamTest));
        }
    }
}
