/*
 * Integration tests, one per request or event of OBSWebSokcet, run against a live OBS through the
 * single client the class fixture connects. Each test creates its own scenes, inputs or filters
 * with SendRequest and waits with Host.Until for OBS to show them. It then calls the library
 * method and checks the result against Host.Request, which reads OBS over a separate connection,
 * or against the callback the method fired. Callbacks set by one test stay on the shared client
 * unless that test clears them. The streaming tests read the stream's recording file under
 * Host.Dir.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OBSWSNeo.Tests
{
    /// <summary>
    /// Each request and event of OBSWebSokcet against the real OBS, through one connected client.
    /// </summary>
    public class RequestTests : IClassFixture<RequestTests.Client>
    {
        /// <summary>
        /// xUnit builds one fixture for the class and disposes it after the last test. Host.Connect
        /// in the field initializer asserts onConnected, so a failed connection fails every test
        /// here.
        /// </summary>
        public sealed class Client : IDisposable
        {
            public readonly OBSWebSokcet Obs = Host.Connect();

            public void Dispose()
            {
                Obs.Dispose();
            }
        }

        /// <summary>
        /// Limit for waiting on callbacks and on collected events.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly OBSWebSokcet obs;

        public RequestTests(Client client)
        {
            obs = client.Obs;
        }

        /// <summary>
        /// Readiness is read over Host.Request's own connection. It yields null while the reply
        /// carries no responseData, so polling stops once GetSceneItemList resolves the name.
        /// </summary>
        private void CreateScene(string sceneName)
        {
            obs.SendRequest("CreateScene", new JObject { ["sceneName"] = sceneName });
            // OBS lists a new scene a moment before requests can find it by name.
            Assert.True(Host.Until(() => Host.Request("GetSceneItemList", new JObject { ["sceneName"] = sceneName }) != null), sceneName);
        }

        /// <summary>
        /// Creates an input inside a scene and polls the library's own GetSceneItemList until the
        /// input's name appears. A null inputSettings is sent as an empty object. The assertion
        /// message is the input name, so a timeout shows which input never appeared.
        /// </summary>
        private void CreateInput(string sceneName, string inputName, string inputKind, JObject inputSettings = null)
        {
            obs.SendRequest("CreateInput", new JObject
            {
                ["sceneName"] = sceneName,
                ["inputName"] = inputName,
                ["inputKind"] = inputKind,
                ["inputSettings"] = inputSettings ?? new JObject()
            });
            Assert.True(Host.Until(() => obs.GetSceneItemList(sceneName).Any(item => item.SourceName == inputName)), inputName);
        }

        [Fact]
        public void GetSceneList_ReturnsEveryScene_AndCallsOnGetSceneList()
        {
            CreateScene("List 1");
            // A name outside ASCII checks that text survives the round trip through both
            // connections.
            CreateScene("シーン2");
            List<string> called = null;
            var got = new ManualResetEventSlim();
            obs.onGetSceneList = list =>
            {
                called = list;
                got.Set();
            };
            var scenes = obs.GetSceneList();
            var inObs = Host.Request("GetSceneList")["scenes"].Select(scene => (string)scene["sceneName"]);
            // Both sides are sorted, so only the set of names is compared, not the order OBS lists
            // them in.
            Assert.Equal(inObs.OrderBy(name => name), scenes.OrderBy(name => name));
            Assert.Contains("シーン2", scenes);
            Assert.True(got.Wait(Wait));
            // The callback must receive a list equal, element by element, to the returned one.
            Assert.Equal(scenes, called);
        }

        [Fact]
        public void GetSceneItemList_ReturnsKindAndName_AndCallsOnGetSourceList()
        {
            CreateScene("Items");
            CreateInput("Items", "Items text", "text_ft2_source_v2");
            CreateInput("Items", "Items colour", "color_source_v3");
            string calledScene = null;
            List<OBSWebSokcet.SourceItem> calledItems = null;
            var got = new ManualResetEventSlim();
            obs.onGetSourceList = (scene, list) =>
            {
                calledScene = scene;
                calledItems = list;
                got.Set();
            };
            var items = obs.GetSceneItemList("Items");
            // The pairs are sorted as "kind name" strings, so the colour input comes before the
            // text one.
            Assert.Equal(new[] { "color_source_v3 Items colour", "text_ft2_source_v2 Items text" },
                items.Select(item => item.SourceType + " " + item.SourceName).OrderBy(text => text));
            Assert.True(got.Wait(Wait));
            Assert.Equal("Items", calledScene);
            Assert.Equal(items, calledItems);
        }

        [Fact]
        public void SendTextData_AndSetInputSettings_ShowInGetInputSettings()
        {
            CreateScene("Settings");
            CreateInput("Settings", "Settings text", "text_ft2_source_v2");
            obs.SendTextData("Settings text", "字幕 text");
            // Polled, since the new text need not be visible in the settings at once.
            Assert.True(Host.Until(() => (string)obs.GetInputSettings("Settings text")["text"] == "字幕 text"));
            obs.SetInputSettings("Settings text", new JObject { ["outline"] = true });
            Assert.True(Host.Until(() => (bool?)obs.GetInputSettings("Settings text")["outline"] == true));
            // Setting only outline must keep the earlier text, so SetInputSettings has to leave
            // keys it was not given.
            Assert.Equal("字幕 text", (string)obs.GetInputSettings("Settings text")["text"]);
        }

        [Fact]
        public void SetCurrentScene_AndSetCurrentProgramScene_SwitchTheProgramScene()
        {
            CreateScene("Program 1");
            CreateScene("Program 2");
            // A blocking collection lets each transition end be taken in arrival order, with
            // TryTake giving false after Wait runs out.
            var ended = new BlockingCollection<string>();
            obs.onSceneTransitionEnded = name => ended.Add(name);
            var transition = obs.GetCurrentSceneTransition();
            obs.SetCurrentScene("Program 1");
            Assert.True(ended.TryTake(out var name, Wait));
            // The event carries the name of the transition that ran, not the scene switched to.
            Assert.Equal(transition, name);
            Assert.Equal("Program 1", obs.GetCurrentProgramScene());
            obs.SetCurrentProgramScene("Program 2");
            Assert.True(ended.TryTake(out name, Wait));
            Assert.Equal(transition, name);
            Assert.Equal("Program 2", obs.GetCurrentProgramScene());
            // Cleared so the shared client no longer adds to this test's collection.
            obs.onSceneTransitionEnded = null;
        }

        [Fact]
        public void GetStudioModeEnabled_AndSetPreviewScene_FollowStudioMode()
        {
            CreateScene("Preview 1");
            CreateScene("Preview 2");
            Func<string> previewScene = () => (string)Host.Request("GetCurrentPreviewScene")["currentPreviewSceneName"];
            // The test needs studio mode off at the start and turns it off again at the end, so
            // other tests see it unchanged.
            Assert.False(obs.GetStudioModeEnabled());
            obs.SendRequest("SetStudioModeEnabled", new JObject { ["studioModeEnabled"] = true });
            Assert.True(Host.Until(obs.GetStudioModeEnabled));
            obs.SetPreviewScene("Preview 1");
            Assert.True(Host.Until(() => previewScene() == "Preview 1"));
            obs.SetCurrentPreviewScene("Preview 2");
            Assert.True(Host.Until(() => previewScene() == "Preview 2"));
            obs.SendRequest("SetStudioModeEnabled", new JObject { ["studioModeEnabled"] = false });
            Assert.True(Host.Until(() => !obs.GetStudioModeEnabled()));
        }

        [Fact]
        public void GetSceneTransitionList_AndSetCurrentSceneTransition_ChangeTheTransition()
        {
            var transitions = obs.GetSceneTransitionList();
            var inObs = Host.Request("GetSceneTransitionList")["transitions"].Select(item => (string)item["transitionName"]);
            // At least two transitions are needed so that one other than the current one exists to
            // switch to.
            Assert.True(transitions.Count > 1);
            // Unlike the scene list, the order must match OBS's order too.
            Assert.Equal(inObs, transitions);
            var other = transitions.First(name => name != obs.GetCurrentSceneTransition());
            obs.SetCurrentSceneTransition(other);
            Assert.True(Host.Until(() => obs.GetCurrentSceneTransition() == other));
        }

        [Fact]
        public void GetSourceFilterList_AndSetSourceFilterEnabled_TurnAFilterOff()
        {
            CreateScene("Filters");
            CreateInput("Filters", "Filtered", "color_source_v3");
            foreach (var filterName in new[] { "Filter 1", "Filter 2" })
            {
                obs.SendRequest("CreateSourceFilter", new JObject
                {
                    ["sourceName"] = "Filtered",
                    ["filterName"] = filterName,
                    ["filterKind"] = "color_filter_v2"
                });
            }
            // Polled until both filters are listed, compared after sorting.
            Assert.True(Host.Until(() => obs.GetSourceFilterList("Filtered").OrderBy(name => name).SequenceEqual(new[] { "Filter 1", "Filter 2" })));
            obs.SetSourceFilterEnabled("Filtered", "Filter 1", false);
            var filter = new JObject { ["sourceName"] = "Filtered", ["filterName"] = "Filter 1" };
            // The enabled flag is read straight from OBS, not through the library.
            Assert.True(Host.Until(() => !(bool)Host.Request("GetSourceFilter", filter)["filterEnabled"]));
        }

        [Fact]
        public void GetSceneItemId_AndSetSceneItemEnabled_HideAnItem()
        {
            CreateScene("Enabled");
            CreateInput("Enabled", "Enabled 1", "color_source_v3");
            CreateInput("Enabled", "Enabled 2", "color_source_v3");
            var id = obs.GetSceneItemId("Enabled", "Enabled 2");
            var inObs = Host.Request("GetSceneItemId", new JObject { ["sceneName"] = "Enabled", ["sourceName"] = "Enabled 2" });
            // The id must match the one OBS itself resolves for the same scene and source.
            Assert.Equal((int)inObs["sceneItemId"], id);
            obs.SetSceneItemEnabled("Enabled", id, false);
            var item = new JObject { ["sceneName"] = "Enabled", ["sceneItemId"] = id };
            Assert.True(Host.Until(() => !(bool)Host.Request("GetSceneItemEnabled", item)["sceneItemEnabled"]));
        }

        [Fact]
        public void SetMediaInputCursor_MovesAPlayingClip()
        {
            var clip = Path.Combine(Host.Dir, "clip.mp4");
            // ffmpeg must be on PATH. It writes a ten-second 160x120 test pattern at 10 fps, with
            // a keyframe every 10 frames, which is one per second.
            var ffmpeg = Process.Start("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=duration=10:size=160x120:rate=10 -g 10 " + clip);
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            CreateScene("Media");
            // Looping keeps the clip playing for as long as the test polls.
            CreateInput("Media", "Clip", "ffmpeg_source", new JObject { ["local_file"] = clip, ["looping"] = true, ["restart_on_activate"] = false });
            Func<JObject> status = () => Host.Request("GetMediaInputStatus", new JObject { ["inputName"] = "Clip" });
            Func<int> cursor = () => (int)status()["mediaCursor"];
            Assert.True(Host.Until(() => (string)status()["mediaState"] == "OBS_MEDIA_STATE_PLAYING"));
            // Five seconds ahead, where playing on would take more than the two seconds allowed.
            var target = (cursor() / 1000 + 5) % 10 * 1000;
            obs.SetMediaInputCursor("Clip", target);
            // Only two seconds are allowed, and the cursor must land within 1000 ms of the target.
            Assert.True(Host.Until(() => Math.Abs(cursor() - target) < 1000, 2));
        }

        [Fact]
        public void GetRecordDirectory_ReturnsTheProfilesFolder_AndCallsOnGetRecordDirectory()
        {
            string called = null;
            var got = new ManualResetEventSlim();
            // The request id passed first is ignored here.
            obs.onGetRecordDirectory = (requestID, recordDirectory) =>
            {
                called = recordDirectory;
                got.Set();
            };
            // The OBS profile is expected to record into Host.Dir/record, and the path is compared
            // as an exact string.
            var folder = Path.Combine(Host.Dir, "record");
            Assert.Equal(folder, obs.GetRecordDirectory());
            Assert.True(got.Wait(Wait));
            Assert.Equal(folder, called);
        }

        [Fact]
        public void ReplayBuffer_StartsSavesAndStops()
        {
            CreateScene("Replay");
            CreateInput("Replay", "Replay colour", "color_source_v3");
            obs.SetCurrentProgramScene("Replay");
            Assert.True(Host.Until(() => obs.GetCurrentProgramScene() == "Replay"));
            obs.StartReplayBuffer();
            Assert.True(Host.Until(obs.GetReplayBufferStatus));
            obs.SaveReplayBuffer();
            // Any file in the record directory counts as the saved replay.
            Assert.True(Host.Until(() => Directory.GetFiles(obs.GetRecordDirectory()).Length > 0));
            obs.StopReplayBuffer();
            Assert.True(Host.Until(() => !obs.GetReplayBufferStatus()));
        }

        /// <summary>
        /// Streams to nginx, doing whileLive once the stream is live; returns each state reported.
        /// </summary>
        private string[] Stream(Action whileLive)
        {
            // A concurrent queue, because the callback and the polling in Host.Until may touch it
            // from different threads.
            var states = new ConcurrentQueue<string>();
            obs.onStreamingStateChanged = state => states.Enqueue(state);
            obs.StartStream();
            Assert.True(Host.Until(() => states.Contains("OBS_WEBSOCKET_OUTPUT_STARTED")));
            // The stream stays live one more second before whileLive runs.
            Thread.Sleep(1000);
            whileLive();
            obs.StopStream();
            Assert.True(Host.Until(() => states.Contains("OBS_WEBSOCKET_OUTPUT_STOPPED")));
            obs.onStreamingStateChanged = null;
            return states.ToArray();
        }

        /// <summary>
        /// The file where the streamed broadcast is recorded, read back by both streaming tests.
        /// </summary>
        private static readonly string Recording = Path.Combine(Host.Dir, "rtmp", "test.flv");

        [Fact]
        public void StartStream_AndStopStream_ReportEachState()
        {
            var states = Stream(() => { });
            // All four states must arrive once each, in exactly this order.
            Assert.Equal(new[]
            {
                "OBS_WEBSOCKET_OUTPUT_STARTING",
                "OBS_WEBSOCKET_OUTPUT_STARTED",
                "OBS_WEBSOCKET_OUTPUT_STOPPING",
                "OBS_WEBSOCKET_OUTPUT_STOPPED"
            }, states);
            // A non-empty recording shows the stream's data arrived.
            Assert.True(new FileInfo(Recording).Length > 0);
        }

        [Fact]
        public void SendCaptionData_PutsTheCaptionIntoTheBroadcast()
        {
            // FileShare.ReadWrite lets the file be read while it is still being written. Latin1
            // maps each byte to one char, so byte sequences can be searched as text.
            Func<string> recording = () =>
            {
                using (var file = new FileStream(Recording, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var bytes = new MemoryStream())
                {
                    file.CopyTo(bytes);
                    return Encoding.Latin1.GetString(bytes.ToArray());
                }
            };
            Stream(() =>
            {
                // The marker must be absent before any caption is sent, so a later match comes
                // from SendCaptionData.
                Assert.False(recording().Contains("GA94"));
                obs.SendCaptionData("Caption");
                // Gives the caption two seconds to reach the recording before the stream stops.
                Thread.Sleep(2000);
            });
            // An SEI message of captions, holding "Capt" as CEA-608 byte pairs (odd parity, FC before each).
            var captions = recording();
            Assert.True(captions.Contains("GA94"));
            Assert.True(captions.Contains("\u00FCCa\u00FCp\u00F4"));
        }
    }
}
