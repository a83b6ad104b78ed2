/*
 * Tests push-to-talk voice input, cloud answers and the cloud client's helpers in the Dashboard
 * scene. StartBehindTheGate prepares each voice test in a fixed order: the microphone WAV, a
 * harness pointing the service host at the shared local server, an optional saved licence key, the
 * licence system, a one-row race recording, the scene, then binding P as the push-to-talk key.
 * Talk presses P, lets the capture run, and presses it again. The later theories call
 * HyperLapCloudClient, GroqRequestDiagnostics and RepeatCalls directly, using OneAnswerServer for
 * single HTTP replies and Send to run a request to completion.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityPlayer;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>
    /// Push-to-talk voice through the cloud stand-in, behind the licence gate: the licence system the
    /// splash leaves running, a key saved beforehand, and the dashboard loaded directly.
    /// </summary>
    public class VoiceTests : IClassFixture<CloudFixture>, IDisposable
    {
        /// <summary>
        /// Port of the shared CloudFixture server; xUnit gives every test in the class the same
        /// fixture instance.
        /// </summary>
        private readonly int port;

        public VoiceTests(CloudFixture cloud)
        {
            port = cloud.Port;
        }

        /// <summary>
        /// xUnit disposes each test's instance, so clearing the microphone variable here keeps one
        /// test's WAV from reaching the next.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", null);

        private AppHarness StartBehindTheGate(string spoken, bool storedKey = true, int? cloudPort = null)
        {
            // The variable names the WAV the microphone plays, and it is set before the harness
            // starts.
            Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", Wav.Speak(spoken));
            // The argument maps the service host to the local server, on the fixture's port unless
            // cloudPort names another server.
            var app = new AppHarness("racing-coach.example=http://127.0.0.1:" + (cloudPort ?? port));
            // The key is saved before LicenseManager is added; with storedKey false no key is
            // saved and voice requests end at activation_required.
            if (storedKey) SecureLicenseStorage.SaveLicenseKey("ABCD-1234");
            new GameObject("LicenseSystem").AddComponent<LicenseManager>();
            // In this race row the player is P2 in a Hypercar with a 101.5 s last lap and the
            // other Hypercar is P1, so the gap question has a car ahead to answer about.
            app.Replay("time,s.session,s.inRealtime,c0.id,c0.isPlayer,c0.vehicleClass,c0.place,c0.lastLapTime,c1.id,c1.vehicleClass,c1.place,c1.lastLapTime,c1.timeBehindNext,t.fuel",
                "0,10,1,1,1,Hypercar,2,101.5,2,Hypercar,1,100.9,0,40");
            app.Load("Dashboard");
            app.Frames(130);
            // Clicking the bind button and pressing P makes P the push-to-talk key that Talk uses.
            Commands.Click("ButtonBindPushToTalk");
            Commands.Key("P");
            app.Frames(2);
            return app;
        }

        /// <summary>Push-to-talk pressed, about two seconds of speech, released (Toggle mode).</summary>
        private static void Talk(AppHarness app)
        {
            // In Toggle mode the first P starts the capture and the second ends it; the frames
            // between are the recorded stretch.
            Commands.Key("P");
            app.Frames(150);
            Commands.Key("P");
            app.Frames(2);
        }

        [Fact]
        public void SpokenWordsAreTranscribedWithClicksOnStartAndEnd()
        {
            using (AppHarness app = StartBehindTheGate("what is the gap to the car ahead"))
            {
                string transcript = null;
                // TranscriptionReady hands over the text, and the handler keeps it for the checks
                // below.
                UnityEngine.Object.FindFirstObjectByType<VoiceInputController>().TranscriptionReady += t => transcript = t;
                Talk(app);
                app.Until(() => transcript != null);

                Assert.Equal("what is the gap to the car ahead", transcript);
                Assert.True(app.Logged("[VoiceInput] TRANSCRIPT: \"what is the gap to the car ahead\""));
                // SoundIN and SoundOUT are the clicks played as capture starts and ends.
                Assert.True(app.Logged("[AudioSource] Voice plays SoundIN"));
                Assert.True(app.Logged("[AudioSource] Voice plays SoundOUT"));

                // Held past the 30 s maximum, the capture ends by itself and is still sent whole.
                transcript = null;
                Commands.Key("P");
                // 31 * 60 frames keeps the capture open past the 30 s limit before the second
                // press.
                app.Frames(31 * 60);
                Commands.Key("P");
                app.Until(() => transcript != null);
                Assert.Equal("what is the gap to the car ahead", transcript);
            }
        }

        [Fact]
        public void WithoutAStoredKeyNothingIsSent()
        {
            using (AppHarness app = StartBehindTheGate("repeat that", storedKey: false))
            {
                Talk(app);
                app.Frames(30);
                // Without a key the cloud access check reports activation_required and no
                // transcript follows.
                Assert.True(app.Logged("[VoiceInput] Cloud access unavailable: activation_required"));
                Assert.False(app.Logged("TRANSCRIPT"));
            }
        }

        [Fact]
        public void RateLimitAnswerMakesTheNextRecordingWait()
        {
            // This server answers 429 with a rate_limit body and a Retry-After of 30.
            using (var limited = new OneAnswerServer(429, "{\"ok\":false,\"error\":\"rate_limit\"}", "30"))
            using (AppHarness app = StartBehindTheGate("repeat that", cloudPort: limited.Port))
            {
                Talk(app);
                app.Until(() => app.Logged("Groq transcription failed"));
                Assert.True(app.Logged("Code=rate_limit"));
                // Frames have run since the answer, so the remaining delay is checked between 25
                // and 30 s rather than at exactly 30.
                Assert.InRange(GroqRequestDiagnostics.RemainingDelay("whisper-large-v3-turbo"), 25f, 30.01f);

                Talk(app);
                // The second recording is not sent while the delay lasts; the rate-limit message
                // is already logged right after Talk.
                Assert.True(app.Logged("[VoiceInput] Speech recognition rate limited; try again later."));
            }
        }

        [Fact]
        public void QuestionIsAnsweredOnTheRadioAndRepeatSaysItAgain()
        {
            using (AppHarness app = StartBehindTheGate("what is the gap to the car ahead"))
            {
                VoiceQuestionsController questions = UnityEngine.Object.FindFirstObjectByType<VoiceQuestionsController>();
                Talk(app);
                app.Until(() => questions.LastEngineerAnswer.Length > 0 && app.Radio.Count > 0);

                string answer = questions.LastEngineerAnswer;
                Assert.StartsWith("Relevant car ahead", answer);
                Assert.Equal(new[] { answer }, app.Radio);

                // The repeat request waits until the first answer has finished on the radio.
                app.Until(() => !HyperLapManager.Instance.IsRadioBusy);
                // Changing the variable between recordings makes the next capture hear "repeat
                // that".
                Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", Wav.Speak("repeat that"));
                Talk(app);
                app.Until(() => app.Radio.Count == 2);
                Assert.True(app.Logged("[RepeatCalls] Repeat command detected: \"repeat that\""));
                // The repeat plays the same answer again and leaves LastEngineerAnswer unchanged.
                Assert.Equal(new[] { answer, answer }, app.Radio);
                Assert.Equal(answer, questions.LastEngineerAnswer);
            }
        }

        [Fact]
        public void AiRadioCallGetsItsLineFromTheEngineer()
        {
            using (AppHarness app = StartBehindTheGate("repeat that"))
            {
                // The prompt asks for an exact reply, so the radio line can be compared word for
                // word.
                RadioPriorityManager.Instance.RequestAICall("The car is on fire. Reply exactly: 'Stop the car.'", RadioPriority.Critical, "TEST");
                app.Until(() => app.Radio.Count > 0);
                Assert.Equal(new[] { "Stop the car." }, app.Radio);
            }
        }

        [Theory]
        [InlineData(null, "engineer.php", "https://racing-coach.example/api/ai/engineer.php")]
        [InlineData(null, "models.php", null)]
        [InlineData("https://www.racing-coach.example/staging/ai", "transcribe.php", "https://www.racing-coach.example/staging/ai/transcribe.php")]
        [InlineData("http://racing-coach.example/api/ai", "engineer.php", null)]
        [InlineData("https://racing-coach.example:8443/api/ai", "engineer.php", null)]
        [InlineData("https://user@racing-coach.example/api/ai", "engineer.php", null)]
        [InlineData("https://racing-coach.example/api/ai?x=1", "engineer.php", null)]
        [InlineData("https://other.example/api/ai", "engineer.php", null)]
        public void EndpointsAreOnlyGivenForTheServiceHostOverHttps(string overrideBase, string endpoint, string expected)
        {
            using (var app = new AppHarness())
            {
                new GameObject("LicenseSystem").AddComponent<LicenseManager>();
                app.Load("Dashboard");
                HyperLapManager.Instance.aiApiBaseUrl = overrideBase ?? "";
                // With no override the built-in base is used, yet models.php still fails;
                // overrides fail with plain http, an explicit port, user info, a query or another
                // host, while a www host of the service over https with another path passes.
                Assert.Equal(expected != null, HyperLapCloudClient.TryGetEndpoint(endpoint, out string url));
                Assert.Equal(expected, url);
            }
        }

        [Theory]
        [InlineData("{\"ok\":true,\"text\":\" Box now. \"}", 200, "Box now.", "")]
        [InlineData("{\"ok\":false,\"text\":\"Box now.\",\"error\":\"rate_limit\"}", 429, "", "rate_limit")]
        [InlineData("{\"ok\":false,\"error\":\"secret internal trace\"}", 400, "", "invalid_server_response")]
        [InlineData("<html>down</html>", 502, "", "server_unavailable")]
        [InlineData("", 0, "", "network_unavailable")]
        public void AnswersGiveTextOnlyWhenOkAndFailuresOnlyKnownCodes(string body, int status, string text, string failure)
        {
            using (var server = new OneAnswerServer(status, body))
            using (var app = new AppHarness())
            {
                // ExtractText returns trimmed text only when ok is true; a failed body that still
                // carries text gives an empty string.
                Assert.Equal(text, HyperLapCloudClient.ExtractText(body));
                // Status 0 marks the row sent to loopback port 1 instead of the server, which is
                // reported as network_unavailable.
                UnityWebRequest request = Send(app, status == 0 ? "http://127.0.0.1:1/" : server.Url);
                // A known code such as rate_limit passes through, an unknown error becomes
                // invalid_server_response and an HTML 502 becomes server_unavailable; the success
                // row checks no failure.
                if (failure.Length > 0) Assert.Equal(failure, HyperLapCloudClient.DescribeFailure(request));
            }
        }

        [Theory]
        [InlineData("0.2", 1f)]
        [InlineData("999999", 86400f)]
        [InlineData(null, 5f)]
        [InlineData("Wed, 21 Oct 2015 07:28:00 GMT", 1f)]
        public void RetryAfterIsReadAsSecondsOrADateAndClamped(string retryAfter, float wait)
        {
            using (var server = new OneAnswerServer(429, "", retryAfter))
            using (var app = new AppHarness())
            {
                // By the rows the wait is clamped to 1 to 86400 s, is 5 s when the header is
                // missing, and is 1 s for the date form.
                GroqRequestDiagnostics.ObserveFailure(Send(app, server.Url), "test-model", "TEST");
                Assert.Equal(wait, GroqRequestDiagnostics.RemainingDelay("test-model"), 1);
            }
        }

        private static UnityWebRequest Send(AppHarness app, string url)
        {
            // A POST with a buffer handler keeps the response body readable for DescribeFailure
            // and ObserveFailure.
            var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST) { downloadHandler = new DownloadHandlerBuffer() };
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            // Until pumps frames, so the request can finish before it is returned.
            app.Until(() => operation.isDone);
            return request;
        }

        [Theory]
        [InlineData("Repeat that?", true)]
        [InlineData("  SAY AGAIN. ", true)]
        [InlineData("please say that again", false)]
        public void RepeatPhrasesAreMatchedWholeIgnoringCaseAndEndPunctuation(string transcript, bool repeat)
        {
            // Only the whole phrase counts, ignoring case, surrounding spaces and end punctuation;
            // a longer sentence containing "say that again" does not.
            Assert.Equal(repeat, RepeatCalls.IsRepeatCommand(transcript));
        }
    }
}
