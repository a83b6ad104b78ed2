/*
 * Tests start the app at the splash scene with the license host mapped to a local HTTP server and
 * check what the license screen shows. The server is either the class-wide CloudFixture, whose
 * port is shared by every test in the class, or a OneAnswerServer that returns one status and
 * body. Each test waits until the license status label exists before asserting. Checks cover
 * status text, error styling, enabled controls, logged requests and URLs, and whether
 * SecureLicenseStorage still holds a key.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The start: splash, then the licence screen, against the refusing cloud stand-in.</summary>
    public class LicenseTests : IClassFixture<CloudFixture>
    {
        /// <summary>
        /// Taken from the class fixture, which xUnit creates once and shares across all tests in
        /// this class.
        /// </summary>
        private readonly int port;

        public LicenseTests(CloudFixture cloud)
        {
            port = cloud.Port;
        }

        /// <summary>
        /// Without a host map, the license host points at the fixture's local port. The test waits
        /// until the license label exists and the Splash scene has unloaded.
        /// </summary>
        private AppHarness StartApp(string hostMap = null)
        {
            var app = new AppHarness(hostMap ?? "racing-coach.example=http://127.0.0.1:" + port);
            app.Load("Splash");
            app.Until(() => app.Element<Label>("LicenseStatusLabel") != null && !UnityEngine.SceneManagement.SceneManager.GetSceneByName("Splash").IsValid());
            return app;
        }

        [Fact]
        public void FirstStartWithoutKeyShowsLicenseScreenWithDevice()
        {
            using (AppHarness app = StartApp())
            {
                Assert.Equal("Device: " + Environment.MachineName, app.Text("DeviceNameLabel"));
                Assert.Equal("Enter your HyperLap license key to activate this computer.", app.Text("LicenseStatusLabel"));
                Assert.True(app.Logged("[Splash] License activation required. Opening LicenseScene."));
                Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Splash").IsValid());
            }
        }

        [Fact]
        public void ActivationIsRefusedAndControlsComeBack()
        {
            using (AppHarness app = StartApp())
            {
                // An empty key is rejected before any request: the error appears and no activate
                // operation is logged.
                Commands.Set("LicenseKeyField", "");
                Commands.Click("ActivateButton");
                app.Frames(5);
                Assert.Equal("Enter a valid HyperLap license key.", app.Text("LicenseStatusLabel"));
                Assert.False(app.Logged("Operation=activate"));

                // While the request runs, the key field is disabled. The test waits for the
                // activate log line, then gives the reply two frames to reach the UI.
                Commands.Set("LicenseKeyField", "ABCD-1234");
                Commands.Click("ActivateButton");
                Assert.False(app.Element<TextField>("LicenseKeyField").enabledSelf);
                app.Until(() => app.Logged("Operation=activate"));
                app.Frames(2);

                // A refused key shows the error text and class, enables the controls again and
                // stores nothing.
                Assert.Equal("This license key is invalid, inactive or expired.", app.Text("LicenseStatusLabel"));
                Assert.True(app.Element<VisualElement>("LicenseStatusBox").ClassListContains("license-status-error"));
                Assert.True(app.Element<TextField>("LicenseKeyField").enabledSelf);
                Assert.True(app.Element<Button>("ActivateButton").enabledSelf);
                Assert.False(SecureLicenseStorage.HasStoredLicense());
            }
        }

        [Fact]
        public void LinksOpenAndQuitEndsTheProgram()
        {
            using (AppHarness app = StartApp())
            {
                // The account and help buttons only log OpenURL calls. Quit is not requested until
                // the quit button is clicked.
                Commands.Click("AccountButton");
                Commands.Click("HelpButton");
                Assert.True(app.Logged("[Application] OpenURL https://hyperlap.example/hyperlap-test/account.php"));
                Assert.True(app.Logged("[Application] OpenURL https://hyperlap.example/hyperlap-test/pricing.php#license-activation"));
                Assert.False(Engine.QuitRequested);
                Commands.Click("ButtonQuitApplication");
                Assert.True(Engine.QuitRequested);
            }
        }

        [Fact]
        public void StoredKeyRefusedByValidationIsDeleted()
        {
            using (var app = new AppHarness("racing-coach.example=http://127.0.0.1:" + port))
            {
                // The key is saved before Splash loads, so startup validates it. When the server
                // refuses it, the stored key is deleted.
                SecureLicenseStorage.SaveLicenseKey("abcd-1234");

                app.Load("Splash");
                app.Until(() => app.Element<Label>("LicenseStatusLabel") != null);
                app.Frames(5);

                Assert.True(app.Logged("Operation=validate"));
                Assert.False(SecureLicenseStorage.HasStoredLicense());
                Assert.StartsWith("This computer is no longer activated", app.Text("LicenseStatusLabel"));
            }
        }

        [Theory]
        [InlineData(0, "HyperLap could not connect to the license server. Check your internet connection.")]
        [InlineData(503, "The HyperLap license server is temporarily unavailable. Please try again shortly.")]
        [InlineData(200, "HyperLap received an invalid response from the license server.")]
        public void ServerFailuresShowTheirMessageAndKeepTheKey(int status, string message)
        {
            // A status of 0 points the host at port 1 instead of the server, so no connection
            // succeeds. Status 503 gives the unavailable message, and 200 with an HTML body gives
            // the invalid-response message.
            using (var server = new OneAnswerServer(status, "<html>maintenance</html>"))
            using (var app = new AppHarness("racing-coach.example=http://127.0.0.1:" + (status == 0 ? 1 : server.Port)))
            {
                SecureLicenseStorage.SaveLicenseKey("ABCD-1234");
                app.Load("Splash");
                app.Until(() => app.Element<Label>("LicenseStatusLabel") != null);
                app.Frames(5);

                Assert.Equal(message, app.Text("LicenseStatusLabel"));
                Assert.True(app.Element<VisualElement>("LicenseStatusBox").ClassListContains("license-status-error"));
                // For every server failure the stored key is kept and the status box carries the
                // error class.
                Assert.True(SecureLicenseStorage.HasStoredLicense());
            }
        }
    }
}
